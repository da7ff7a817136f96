/*
 * Tells whether a vendor credit arose from an overpayment (1) or a credit (2).
 */
namespace FiscalApp.Models
{
    // TblVendorCredit.SourceType
    public enum VendorCreditSourceType
    {
        OverPayment = 1,
        VendorCredit = 2,
    }
}
