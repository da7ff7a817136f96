/*
 * Places one order line, LineId, on check number CheckNo.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosLineCheck
    {
        public int CheckNo { get; set; }
        public int LineId { get; set; }
    }
}
