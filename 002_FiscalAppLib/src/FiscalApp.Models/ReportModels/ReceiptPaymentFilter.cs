/*
 * Filter for receipt and payment listings: a date range, an optional kind, account and payment
 * mode, and a search text.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceiptPaymentFilter
    {
        public int? AccountId { get; set; }
        public DateTime FromDate { get; set; }
        public string? Kind { get; set; }
        public int? PayModeId { get; set; }
        public string? Search { get; set; }
        public DateTime ToDate { get; set; }
    }
}
