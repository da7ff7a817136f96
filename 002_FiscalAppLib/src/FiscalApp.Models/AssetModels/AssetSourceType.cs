namespace FiscalApp.Models.AssetModels
{
    public enum AssetSourceType
    {
        Bill = 1,
        FromAccountLine,
        FromPurchaseBill,
        Manual,
        PrepaidExpense,
    }
}
