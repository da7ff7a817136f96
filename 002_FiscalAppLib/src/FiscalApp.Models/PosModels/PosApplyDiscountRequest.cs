/*
 * Asks to apply one discount preset to an order, with an optional approver user id and PIN.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosApplyDiscountRequest
    {
        public string? ApproverPin { get; set; }
        public int? ApproverUserId { get; set; }
        public int DiscountId { get; set; }
        public int OrderId { get; set; }
    }
}
