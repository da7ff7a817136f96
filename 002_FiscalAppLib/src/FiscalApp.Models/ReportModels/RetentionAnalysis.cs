namespace FiscalApp.Models.ReportModels
{
    public class RetentionAnalysis
    {
        public AnalysisPeriodInfo ComparePeriod { get; set; }
        public string Customers { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public decimal RetentionPercent { get; set; }
        public string Summary { get; set; }
    }
}
