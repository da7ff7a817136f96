/*
 * Grouping choices for purchases, numbered from 1, so the default 0 matches no member.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum PurchaseDimension
    {
        Vendor = 1,
        Item = 2,
        ItemCategory = 3,
        ItemBrand = 4,
        Branch = 5,
        Month = 6,
    }
}
