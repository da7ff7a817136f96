/*
 * Holds financial report options: date range or as-of date, comparison mode, optional account and
 * project, and whether to hide zero rows.
 */
namespace FiscalApp.Models.ReportModels
{
    public class FinancialReportFilter
    {
        public int? AccountId { get; set; }
        public DateTime AsOfDate { get; set; }
        public FinancialCompareMode Compare { get; set; }
        public DateTime FromDate { get; set; }
        public bool HideZero { get; set; }
        public int? ProjectId { get; set; }
        public DateTime ToDate { get; set; }
    }
}
