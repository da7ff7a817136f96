/*
 * Issued and Pending share the value 1, so a stored 1 cannot tell them apart.
 */
namespace FiscalApp.Models
{
    // TblPDCPayment.Status
    public enum PDCPaymentStatus
    {
        Pending = 1,
        Issued = Pending,
        Cleared = 2,
        Bounced = 3,
        Cancelled = 4,
    }
}
