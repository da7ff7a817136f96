/*
 * Holds an analysis result grouped by one dimension: its rows, the overall total and period, an
 * optional comparison period and total, and a truncation flag.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisBreakdown
    {
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public AnalysisFigures? CompareTotal { get; set; }
        public AnalysisDimension Dimension { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<AnalysisBreakdownRow> Rows { get; set; } = new();
        public AnalysisFigures Total { get; set; }
        public bool Truncated { get; set; }
    }
}
