namespace FiscalApp.Models.ReportModels
{
    public class ReportExportRequest
    {
        public List<ReportExportColumn> Columns { get; set; }
        public ClosedXML.Excel.XLCellValue CompanyName { get; set; }
        public bool RightToLeft { get; set; }
        public string Rows { get; set; }
        public string? Subtitle { get; set; }
        public ClosedXML.Excel.XLCellValue Title { get; set; }
        public List<string> TotalRow { get; set; }
    }
}
