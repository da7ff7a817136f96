/*
 * Filter options for party reports: a date range or as-of date, branches, party, item and category
 * scopes, an aging interval, and PDC and credit switches.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyReportFilter
    {
        public int AgingInterval { get; set; }
        public DateTime AsOfDate { get; set; }
        /// <summary>
        /// Has no initializer, so BranchIds stays null until set.
        /// </summary>
        public List<int> BranchIds { get; set; }
        public int? CategoryId { get; set; }
        public DateTime FromDate { get; set; }
        public int? ItemId { get; set; }
        public int? PartyId { get; set; }
        public bool PdcByChequeDate { get; set; }
        public int? PdcStatus { get; set; }
        public bool ShowCancelled { get; set; }
        public int? SubCategoryId { get; set; }
        public DateTime ToDate { get; set; }
        public bool UnusedCreditsOnly { get; set; }
    }
}
