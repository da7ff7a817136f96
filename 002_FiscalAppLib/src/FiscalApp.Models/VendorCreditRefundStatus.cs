/*
 * Saved is an alias of Completed, so both are 1; Cancelled is 2.
 */
namespace FiscalApp.Models
{
    // TblVendorCreditRefund.Status
    public enum VendorCreditRefundStatus
    {
        Completed = 1,
        Saved = Completed,
        Cancelled = 2,
    }
}
