/*
 * Summary row for receipts and payments, grouped by section and optionally by account or payment
 * mode, with count, amount, charges, net and an optional percent.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceiptPaymentSummaryRow
    {
        public int? AccountId { get; set; }
        public decimal Amount { get; set; }
        public decimal Charges { get; set; }
        public int Count { get; set; }
        public string? Kind { get; set; }
        public string Name { get; set; }
        public decimal Net { get; set; }
        public int? PayModeId { get; set; }
        public decimal? Percent { get; set; }
        public string? RowType { get; set; }
        public string Section { get; set; }
    }
}
