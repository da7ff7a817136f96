/*
 * Holds a cross-tab of one named measure for a period: row and column headers from two dimensions,
 * a nested dictionary of cell values keyed by header keys, per-row and per-column totals, a grand
 * total and a truncation flag.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisPivot
    {
        public Dictionary<string, Dictionary<string, decimal>> Cells { get; set; } = new();
        public AnalysisDimension ColumnDimension { get; set; }
        public Dictionary<string, decimal> ColumnTotals { get; set; } = new();
        public List<AnalysisPivotHeader> Columns { get; set; } = new();
        public decimal GrandTotal { get; set; }
        public string Measure { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public AnalysisDimension RowDimension { get; set; }
        public Dictionary<string, decimal> RowTotals { get; set; } = new();
        public List<AnalysisPivotHeader> Rows { get; set; } = new();
        public bool Truncated { get; set; }
    }
}
