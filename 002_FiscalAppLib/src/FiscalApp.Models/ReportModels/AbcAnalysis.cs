/*
 * An ABC analysis result: ranked rows, per-class summaries, the dimension and period analysed, and
 * the two class thresholds A and B.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AbcAnalysis
    {
        public List<AbcClassSummary> Classes { get; set; } = new();
        public AnalysisDimension Dimension { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<AbcRow> Rows { get; set; } = new();
        public decimal ThresholdA { get; set; }
        public decimal ThresholdB { get; set; }
    }
}
