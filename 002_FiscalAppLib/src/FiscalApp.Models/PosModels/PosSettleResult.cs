/*
 * Reports a settlement: total, change due, optional invoice id and voucher number, whether the
 * order closed, whether a receipt was queued, and any print warning.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosSettleResult
    {
        public decimal ChangeDue { get; set; }
        public string FullVchNo { get; set; }
        public long? InvoiceId { get; set; }
        public bool OrderClosed { get; set; }
        public int OrderId { get; set; }
        public int OrderNo { get; set; }
        public string? PrintWarning { get; set; }
        public bool ReceiptQueued { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
