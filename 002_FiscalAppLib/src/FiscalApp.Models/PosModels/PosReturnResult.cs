/*
 * Reports a return: an optional credit note id, its voucher number, the refund and tax amounts, a
 * print warning and whether a receipt was queued.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReturnResult
    {
        public long? CreditNoteId { get; set; }
        public string FullVchNo { get; set; }
        public string? PrintWarning { get; set; }
        public bool ReceiptQueued { get; set; }
        public decimal RefundAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }
}
