/*
 * Holds thresholds for monitor alerts: day and hour windows, a discount percentage, and a UTC
 * offset in minutes.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorAlertSettings
    {
        public decimal DiscountPercent { get; set; }
        public int DraftAgeDays { get; set; }
        public int ExpiryDays { get; set; }
        public int FailedLoginHours { get; set; }
        public int RecentDays { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
