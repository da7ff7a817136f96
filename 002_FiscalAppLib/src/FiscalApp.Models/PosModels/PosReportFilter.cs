/*
 * Filters a report by date range, optional terminal, grouping and item kind, with a Take count and
 * a UTC offset in minutes.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReportFilter
    {
        public DateTime FromDate { get; set; }
        public string? GroupBy { get; set; }
        public string? ItemKind { get; set; }
        public int Take { get; set; }
        public int? TerminalId { get; set; }
        public DateTime ToDate { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
