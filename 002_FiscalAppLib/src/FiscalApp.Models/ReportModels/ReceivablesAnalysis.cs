namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesAnalysis
    {
        public string Aging { get; set; }
        public CollectionDimension CollectionDimension { get; set; }
        public string Collections { get; set; }
        public ReceivablesFigures Compare { get; set; }
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public ReceivablesFigures Current { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<TopDebtorRow> TopDebtors { get; set; }
        public List<ReceivablesTrendPoint> Trend { get; set; }
        public AnalysisDimension TrendGrain { get; set; }
    }
}
