/*
 * Allocates part of a PDC receipt, by PDCReceiptId, to an invoice or an opening balance, with
 * PayAmount and that target's voucher number.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCReceiptDetail
    {
        public int Id { get; set; }
        public string? InvoiceFullVchNo { get; set; }
        public int? InvoiceId { get; set; }
        public string? OpeningBalanceFullVchNo { get; set; }
        public int? OpeningBalanceId { get; set; }
        public int PDCReceiptId { get; set; }
        public decimal PayAmount { get; set; }
    }
}
