/*
 * Single member whose number is taken from VendorCreditRefundStatus.Completed, so the two always
 * match.
 */
namespace FiscalApp.Models
{
    public enum CreditRefundStatus
    {
        Refunded = (int)VendorCreditRefundStatus.Completed,
    }
}
