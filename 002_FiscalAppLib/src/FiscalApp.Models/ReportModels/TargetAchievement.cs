namespace FiscalApp.Models.ReportModels
{
    public class TargetAchievement
    {
        public bool HasTargets { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public string Rows { get; set; }
        public SalesTargetType TargetType { get; set; }
    }
}
