/*
 * An opening balance is either active (1) or cancelled (2).
 */
namespace FiscalApp.Models.VendorModels
{
    // TblVendorOpeningBalance.Status
    public enum VendorOpeningBalanceStatus
    {
        Active = 1,
        Cancelled = 2,
    }
}
