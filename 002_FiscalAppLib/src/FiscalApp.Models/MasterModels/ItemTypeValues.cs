namespace FiscalApp.Models.MasterModels
{
    public enum ItemTypeValues
    {
        FixedAsset = 1,
        ModifierOption,
        Product,
        Recipe,
        Service,
        Voucher,
    }
}
