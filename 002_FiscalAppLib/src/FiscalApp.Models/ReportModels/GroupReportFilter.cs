/*
 * Holds options for group reports: date range or as-of date, aging interval, optional group,
 * branch ids, side, and whether cancelled documents are shown.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupReportFilter
    {
        public int AgingInterval { get; set; }
        public DateTime AsOfDate { get; set; }
        public List<int> BranchIds { get; set; }
        public DateTime FromDate { get; set; }
        public int? GroupId { get; set; }
        public bool ShowCancelled { get; set; }
        public GroupReportSide Side { get; set; }
        public DateTime ToDate { get; set; }
    }
}
