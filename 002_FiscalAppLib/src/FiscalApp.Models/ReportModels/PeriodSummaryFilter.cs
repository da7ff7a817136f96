/*
 * Filter for a period summary: a date range, optional kind and grouping strings, and an optional
 * expense account.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PeriodSummaryFilter
    {
        public int? ExpenseAccountId { get; set; }
        public DateTime FromDate { get; set; }
        public string? GroupBy { get; set; }
        public string? Kind { get; set; }
        public DateTime ToDate { get; set; }
    }
}
