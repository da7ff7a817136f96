/*
 * Holds a headline analysis view: current and optional comparison figures and collections with
 * their periods, a trend series at the grain named by TrendGrain, and cancellation totals grouped
 * by reason.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisOverview
    {
        public List<AnalysisReasonRow> CancelReasons { get; set; } = new();
        public decimal Collections { get; set; }
        public AnalysisFigures? Compare { get; set; }
        public decimal? CompareCollections { get; set; }
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public AnalysisFigures Current { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<AnalysisTrendPoint> Trend { get; set; } = new();
        public AnalysisDimension TrendGrain { get; set; }
    }
}
