namespace FiscalApp.Models
{
    public enum AssetKind
    {
        Asset = 1,
        FixedAsset,
        Prepaid,
        PrepaidExpense,
        RouAsset,
    }
}
