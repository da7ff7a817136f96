/*
 * RefundReceived takes its number from VendorCreditRefundStatus.Completed, so the two always stay
 * equal.
 */
namespace FiscalApp.Models
{
    public enum VendorCreditRefundKind
    {
        RefundReceived = (int)VendorCreditRefundStatus.Completed,
    }
}
