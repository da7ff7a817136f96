/*
 * Reports a van by id and name, a count of accepted items, whether a session is open, and its id.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanTrackingStatus
    {
        public int Accepted { get; set; }
        public int? SessionId { get; set; }
        public bool SessionOpen { get; set; }
        public int VanId { get; set; }
        public string VanName { get; set; }
    }
}
