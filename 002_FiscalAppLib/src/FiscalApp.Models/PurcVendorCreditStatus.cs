/*
 * Each member takes a VendorCreditStatus number; Settled matches PartiallyApplied and Fulfilled
 * matches FullyApplied.
 */
namespace FiscalApp.Models
{
    public enum PurcVendorCreditStatus
    {
        Posted = (int)VendorCreditStatus.Posted,
        Settled = (int)VendorCreditStatus.PartiallyApplied,
        Fulfilled = (int)VendorCreditStatus.FullyApplied,
    }
}
