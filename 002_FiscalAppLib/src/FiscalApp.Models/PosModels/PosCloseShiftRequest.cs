/*
 * Closes a shift with the cash counted, an optional denomination breakdown as JSON, a note, and an
 * optional approver id and PIN.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosCloseShiftRequest
    {
        public string? ApproverPin { get; set; }
        public int? ApproverUserId { get; set; }
        public decimal CashCounted { get; set; }
        public string? DenominationJson { get; set; }
        public string? Note { get; set; }
    }
}
