namespace FiscalApp.Models.ReportModels
{
    public class ProfitAnalysis
    {
        public ProfitFigures? Compare { get; set; }
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public ProfitFigures Current { get; set; }
        public string Expenses { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public string Trend { get; set; }
        public AnalysisDimension TrendGrain { get; set; }
    }
}
