/*
 * Asks to void a quantity of one order line, with a reason, an optional note and an optional
 * approver id with PIN.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosVoidLineRequest
    {
        public string? ApproverPin { get; set; }
        public int? ApproverUserId { get; set; }
        public int LineId { get; set; }
        public string? Note { get; set; }
        public int OrderId { get; set; }
        public decimal Qty { get; set; }
        public int ReasonId { get; set; }
    }
}
