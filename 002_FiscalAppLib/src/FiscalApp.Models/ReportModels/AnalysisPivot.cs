namespace FiscalApp.Models.ReportModels
{
    public class AnalysisPivot
    {
        public string Cells { get; set; }
        public string ColumnDimension { get; set; }
        public string ColumnTotals { get; set; }
        public List<AnalysisPivotHeader> Columns { get; set; }
        public decimal GrandTotal { get; set; }
        public string Measure { get; set; }
        public AnalysisPeriodInfo Period { get; set; }
        public AnalysisDimension? RowDimension { get; set; }
        public string RowTotals { get; set; }
        public List<AnalysisPivotHeader> Rows { get; set; }
        public bool Truncated { get; set; }
    }
}
