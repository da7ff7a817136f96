/*
 * Export payload: title, subtitle, company name, a right-to-left flag, column definitions, rows
 * held as lists of strings, and an optional total row.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReportExportRequest
    {
        public List<ReportExportColumn> Columns { get; set; } = new();
        public string? CompanyName { get; set; }
        public bool RightToLeft { get; set; }
        public List<List<string>> Rows { get; set; } = new();
        public string? Subtitle { get; set; }
        public string? Title { get; set; }
        public List<string>? TotalRow { get; set; }
    }
}
