/*
 * Where an asset came from; Bill and PrepaidExpense are second names for 2 and 3.
 */
namespace FiscalApp.Models.AssetModels
{
    // TblFixedAsset.SourceType
    public enum AssetSourceType
    {
        Manual = 1,
        FromPurchaseBill = 2,
        Bill = FromPurchaseBill,
        FromAccountLine = 3,
        PrepaidExpense = FromAccountLine,
    }
}
