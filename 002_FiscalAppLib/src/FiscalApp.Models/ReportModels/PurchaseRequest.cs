/*
 * Parameters for a purchase analysis: a date range, a grouping dimension, a comparison mode, a
 * tax-inclusion switch and a Top row limit.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PurchaseRequest
    {
        public AnalysisCompareMode CompareMode { get; set; }
        public PurchaseDimension Dimension { get; set; }
        public DateTime FromDate { get; set; }
        public bool IncludeTax { get; set; }
        public DateTime ToDate { get; set; }
        public int Top { get; set; }
    }
}
