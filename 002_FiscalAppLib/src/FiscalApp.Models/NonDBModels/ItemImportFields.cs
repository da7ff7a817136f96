/*
 * Lists the item fields an import sheet can map to. Each entry gives a key, a readable label, and
 * whether a mapping for it is required.
 */
namespace FiscalApp.Models.NonDBModels
{
    /// <summary>
    /// The columns an item sheet can map, by the field key ItemImportRepository reads.
    /// </summary>
    public static class ItemImportFields
    {
        /// <summary>
        /// Thirteen entries, five of them required: ItemCode, ItemName, BaseUnitCode, BaseSellPrice
        /// and ItemCategoryName. Each tuple is (Key, Label, IsRequired), and the other eight keys
        /// may be left unmapped.
        /// </summary>
        public static readonly List<(string Key, string Label, bool IsRequired)> Fields =
        [
            ("ItemCode", "Item Code", true),
            ("ItemName", "Item Name", true),
            ("ItemTypeName", "Item Type", false),
            ("BaseUnitCode", "Base Unit", true),
            ("BaseSellPrice", "Sell Price", true),
            ("BaseCostPrice", "Cost Price", false),
            ("ItemCategoryName", "Category", true),
            ("ItemSubCategoryName", "Sub Category", false),
            ("Barcode", "Barcode", false),
            ("Description", "Description", false),
            ("TrackingMethod", "Tracking Method", false),
            ("DefaultExpiryDayCount", "Default Expiry Days", false),
            ("IsActive", "Active", false),
        ];
    }
}
