/*
 * Receivables analysis result: current and optional comparison figures with their periods, aging
 * buckets, collections by a dimension, top debtors and a trend series at a grain. All four lists
 * start empty rather than null.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesAnalysis
    {
        public List<AgingBucketRow> Aging { get; set; } = new();
        public CollectionDimension CollectionDimension { get; set; }
        public List<CollectionRow> Collections { get; set; } = new();
        public ReceivablesFigures? Compare { get; set; }
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public ReceivablesFigures Current { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<TopDebtorRow> TopDebtors { get; set; } = new();
        public List<ReceivablesTrendPoint> Trend { get; set; } = new();
        public AnalysisDimension TrendGrain { get; set; }
    }
}
