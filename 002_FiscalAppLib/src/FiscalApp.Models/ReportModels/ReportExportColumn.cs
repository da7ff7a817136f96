/*
 * An export column: its header text and its value kind.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReportExportColumn
    {
        public string Header { get; set; }
        public ReportColumnKind Kind { get; set; }
    }
}
