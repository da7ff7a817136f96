/*
 * Carries one item's master record: codes, names and barcode, type, category and subcategory ids,
 * cost and sell prices, stock, batch and expiry settings, ledger account ids per purpose, default
 * taxes and units, and nested lists of units, price-list entries, portions and combo groups. Some
 * keys sit beside loaded objects, such as DefSalesTaxId beside DefSalesTax, so a record can carry
 * both the key and the related row. TypeName, CatName, SubCatName and QtyInHand sit next to the
 * ids as display values.
 */
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Models.MasterModels
{
    public class Item
    {
        public int AccIdAsset { get; set; }
        public int AccIdCogs { get; set; }
        public int AccIdConsumption { get; set; }
        public int AccIdDepreciation { get; set; }
        public int AccIdExp { get; set; }
        public int AccIdIncome { get; set; }
        public int AccIdProduction { get; set; }
        /// <summary>
        /// Only AccIdAsset, AccIdCogs and AccIdIncome have an Account object here; the other four
        /// account ids are bare ints.
        /// </summary>
        public Account AccountAsset { get; set; }
        public Account AccountCogs { get; set; }
        public Account AccountIncome { get; set; }
        public bool AlwaysManualBatch { get; set; }
        public int? AssetCategoryId { get; set; }
        public string BarCode { get; set; }
        public decimal BaseSellPrice { get; set; }
        public int BaseUnitId { get; set; }
        public int CatId { get; set; }
        public List<ComboGroup> ComboGroups { get; set; }
        public int CostingMethod { get; set; }
        public int DefPurchaseTaxId { get; set; }
        public bool DefPurchaseTaxIdReadonly { get; set; }
        public TaxTemplate DefSalesTax { get; set; }
        public int DefSalesTaxId { get; set; }
        public bool DefSalesTaxIdReadonly { get; set; }
        public int DefUnitPurchase { get; set; }
        public int DefUnitSale { get; set; }
        public int DefaultAlertDayCount { get; set; }
        public int DefaultBestBeforeDayCount { get; set; }
        public int DefaultExpiryDayCount { get; set; }
        public TaxTemplate DefaultPurchaseTax { get; set; }
        public string Description { get; set; }
        public bool HasMultiUnit { get; set; }
        /// <summary>
        /// An int rather than a bool, unlike IsActive on ItemBulkEditRow, so it is set and tested
        /// as a number.
        /// </summary>
        public int IsActive { get; set; }
        public string ItemBrand { get; set; }
        public int? ItemBrandMakeYear { get; set; }
        public string ItemBrandModel { get; set; }
        public string ItemCode { get; set; }
        public decimal ItemCost { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemPartNumber { get; set; }
        public List<MenuItemPortion> Portions { get; set; }
        public string? PosDisplayName { get; set; }
        public string? PosDisplayNameRegional { get; set; }
        public int PosGroupId { get; set; }
        public string? PosGroupName { get; set; }
        public string? PosImagePath { get; set; }
        public int PreferedClientId { get; set; }
        public List<ItemPriceListEntry> PriceListEntries { get; set; }
        public string RackPosition { get; set; }
        public string RegionalName { get; set; }
        public decimal ReorderLevel { get; set; }
        public bool RequiredPacking { get; set; }
        /// <summary>
        /// Starts as true, so a new item restocks on sale returns unless this is cleared.
        /// </summary>
        public bool RestockOnSaleReturn { get; set; } = true;
        public int? SubCatId { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        /// <summary>
        /// Holds a TblItemType id, which ItemTypeValues names as int constants.
        /// </summary>
        public int TypeId { get; set; }
        /// <summary>
        /// Each ItemUnit also carries IsBase and default purchase, sales and production flags
        /// beside the item-level BaseUnitId, DefUnitPurchase and DefUnitSale.
        /// </summary>
        public List<ItemUnit> Units { get; set; }
        public int UserIdAdd { get; set; }
        public int UserIdModify { get; set; }
        public DateTime? CostingMethodFrom { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string TypeName { get; set; }
        public string CatName { get; set; }
        public string SubCatName { get; set; }
        public decimal QtyInHand { get; set; }
    }
}
