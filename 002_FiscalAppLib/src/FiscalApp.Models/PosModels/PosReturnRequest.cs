/*
 * Asks to return picked lines of one invoice with a reason, an optional note and approver, and
 * refund payments; PreviewOnly flags a preview, and Lines and Refunds start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReturnRequest
    {
        public string? ApproverPin { get; set; }
        public int? ApproverUserId { get; set; }
        public int InvoiceId { get; set; }
        public List<PosReturnPick> Lines { get; set; } = new();
        public string? Note { get; set; }
        public bool PreviewOnly { get; set; }
        public int ReasonId { get; set; }
        public List<PosPaymentInput> Refunds { get; set; } = new();
    }
}
