/*
 * A price list entry is set by hand or as a percentage difference.
 */
namespace FiscalApp.Models
{
    // TblPriceListDtl.Mode
    public enum PriceEntryMode
    {
        Manual = 1,
        PercentageDifference = 2,
    }
}
