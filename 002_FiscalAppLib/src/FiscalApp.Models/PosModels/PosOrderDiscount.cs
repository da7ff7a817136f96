/*
 * Links a discount id to an order, with an optional approver id and PIN.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOrderDiscount
    {
        public int? ApprovedBy { get; set; }
        public string? ApproverPin { get; set; }
        public int DiscountId { get; set; }
    }
}
