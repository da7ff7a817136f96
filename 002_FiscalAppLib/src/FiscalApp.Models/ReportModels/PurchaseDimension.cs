namespace FiscalApp.Models.ReportModels
{
    public enum PurchaseDimension
    {
        Branch = 1,
        Item,
        ItemBrand,
        ItemCategory,
        Month,
        Vendor,
    }
}
