/*
 * Input for the target-achievement report: a date range, the target type, and whether figures
 * include tax.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TargetAchievementRequest
    {
        public DateTime FromDate { get; set; }
        public bool IncludeTax { get; set; }
        public SalesTargetType TargetType { get; set; }
        public DateTime ToDate { get; set; }
    }
}
