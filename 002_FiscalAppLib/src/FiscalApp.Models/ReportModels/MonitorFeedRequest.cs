/*
 * Holds an activity-feed request: optional filters by action, reference type, user, branch and
 * dates, AfterId and optional BeforeId bounds, a Take count and a UTC offset in minutes.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorFeedRequest
    {
        public string? Action { get; set; }
        public int AfterId { get; set; }
        public int? BeforeId { get; set; }
        public int? BranchId { get; set; }
        public DateTime? FromDate { get; set; }
        public string? RefType { get; set; }
        public int Take { get; set; }
        public DateTime? ToDate { get; set; }
        public int? UserId { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
