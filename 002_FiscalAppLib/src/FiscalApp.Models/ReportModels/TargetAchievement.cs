/*
 * Wraps a target-achievement report: the analysed period, the target type, and one row per target.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TargetAchievement
    {
        public bool HasTargets { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<TargetAchievementRow> Rows { get; set; } = new();
        public SalesTargetType TargetType { get; set; }
    }
}
