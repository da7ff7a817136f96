/*
 * Parameters for a receivables analysis: a date range, branches, an aging interval, a collection
 * grouping and a comparison mode.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesRequest
    {
        public int AgingInterval { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<int> BranchIds { get; set; } = new();
        public CollectionDimension CollectionDimension { get; set; }
        public AnalysisCompareMode CompareMode { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
