/*
 * Requests login history: optional user and start date, a Take count, and whether failed attempts
 * appear.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorLoginRequest
    {
        public DateTime? FromDate { get; set; }
        public bool IncludeFailed { get; set; }
        public int Take { get; set; }
        public int? UserId { get; set; }
    }
}
