/*
 * Describes which analysis to run: the date range, a grouping dimension with an optional second
 * one for columns, the measure name, the comparison mode, the Top count and whether tax is
 * included.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisRequest
    {
        public AnalysisDimension? ColumnDimension { get; set; }
        public AnalysisCompareMode CompareMode { get; set; }
        public AnalysisDimension Dimension { get; set; }
        public DateTime FromDate { get; set; }
        public bool IncludeTax { get; set; }
        public string Measure { get; set; }
        public DateTime ToDate { get; set; }
        public int Top { get; set; }
    }
}
