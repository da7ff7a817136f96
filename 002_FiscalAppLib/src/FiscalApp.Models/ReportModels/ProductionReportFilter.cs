/*
 * Filter for production reports: a date range, optional item, staff and status, and a switch to
 * show variances only.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProductionReportFilter
    {
        public DateTime FromDate { get; set; }
        public int? ItemId { get; set; }
        public bool OnlyVariances { get; set; }
        public int? StaffId { get; set; }
        public int? Status { get; set; }
        public DateTime ToDate { get; set; }
    }
}
