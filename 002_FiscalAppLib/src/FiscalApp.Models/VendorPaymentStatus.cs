/*
 * Paid is an alias of Finalized, so both are 2; Draft is 1 and Cancelled is 3.
 */
namespace FiscalApp.Models
{
    // TblVendorPaymentMaster.Status
    public enum VendorPaymentStatus
    {
        Draft = 1,
        Finalized = 2,
        Paid = Finalized,
        Cancelled = 3,
    }
}
