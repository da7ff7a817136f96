/*
 * Several names share a number: Approved and Confirmed equal Posted (2), while the refunded states
 * equal the applied ones (3 and 4).
 */
namespace FiscalApp.Models
{
    // TblVendorCreditMaster.Status
    public enum VendorCreditStatus
    {
        Draft = 1,
        Posted = 2,
        Approved = Posted,
        Confirmed = Posted,
        PartiallyApplied = 3,
        PartiallyRefunded = PartiallyApplied,
        FullyApplied = 4,
        FullyRefunded = FullyApplied,
        Void = 5,
    }
}
