namespace FiscalApp.Models.ReportModels
{
    public class AbcAnalysis
    {
        public string Classes { get; set; }
        public AnalysisDimension? Dimension { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public string Rows { get; set; }
        public decimal ThresholdA { get; set; }
        public decimal ThresholdB { get; set; }
    }
}
