/*
 * Filter for tax reports: a required date range, plus account, party and tax ids that are
 * nullable.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxReportFilter
    {
        public int? AccountId { get; set; }
        public DateTime FromDate { get; set; }
        public int? PartyId { get; set; }
        public int? TaxId { get; set; }
        public DateTime ToDate { get; set; }
    }
}
