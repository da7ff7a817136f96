/*
 * Credit refund states: 1 Completed, also named Posted, and 2 Cancelled.
 */
namespace FiscalApp.Models
{
    // TblCustomerCreditRefund.Status
    public enum CustomerCreditRefundStatus
    {
        Completed = 1,
        Posted = Completed,
        Cancelled = 2,
    }
}
