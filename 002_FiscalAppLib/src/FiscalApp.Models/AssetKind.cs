/*
 * Kinds of asset; Asset and PrepaidExpense are second names for values 1 and 2.
 */
namespace FiscalApp.Models
{
    // TblFixedAsset.Kind / TblAssetCategory.Kind
    public enum AssetKind
    {
        FixedAsset = 1,
        Asset = FixedAsset,
        Prepaid = 2,
        PrepaidExpense = Prepaid,
        RouAsset = 3,
    }
}
