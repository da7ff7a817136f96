namespace FiscalApp.Models.ReportModels
{
    public class ReportExportColumn
    {
        public ClosedXML.Excel.XLCellValue Header { get; set; }
        public ReportColumnKind Kind { get; set; }
    }
}
