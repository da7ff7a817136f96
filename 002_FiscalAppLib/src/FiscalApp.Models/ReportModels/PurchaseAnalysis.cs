/*
 * Purchase analysis result: rows grouped by a dimension, a total, an optional comparison period
 * and total, and a flag set when the rows were truncated.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PurchaseAnalysis
    {
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public PurchaseFigures? CompareTotal { get; set; }
        public PurchaseDimension Dimension { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public List<PurchaseRow> Rows { get; set; } = new();
        public PurchaseFigures Total { get; set; }
        public bool Truncated { get; set; }
    }
}
