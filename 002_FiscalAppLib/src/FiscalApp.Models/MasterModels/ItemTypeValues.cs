/*
 * Names the item type ids as plain int constants, so they compare directly with Item.TypeId
 * without casts.
 */
namespace FiscalApp.Models.MasterModels
{
    // TblItemType ids as Item.TypeId holds them.
    public static class ItemTypeValues
    {
        public const int Service = 1;
        public const int Product = 2;
        public const int Voucher = 3;
        public const int FixedAsset = 4;
        public const int Recipe = 5;
        public const int ModifierOption = 6;
    }
}
