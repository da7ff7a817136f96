/*
 * PayablesOpening takes its value from VendorOpeningBalanceStatus.Active, so the two always stay
 * equal.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum OpeningBalanceKind
    {
        PayablesOpening = (int)VendorModels.VendorOpeningBalanceStatus.Active,
    }
}
