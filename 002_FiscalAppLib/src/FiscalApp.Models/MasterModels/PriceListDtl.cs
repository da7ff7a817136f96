/*
 * Holds one item unit's entry in a price list, with item and unit labels for display, and computes
 * the price that entry yields.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.MasterModels
{
    public class PriceListDtl
    {
        // Manual is the stored price; a percentage applies to the item unit's master price.
        public decimal EffectivePrice => Mode == PriceEntryMode.Manual ? ManualPrice : Math.Round((MasterPrice ?? 0m) * (PercentValue / 100m), 2);
        public int ItemId { get; set; }
        public decimal ManualPrice { get; set; }
        public PriceEntryMode Mode { get; set; }
        public decimal PercentValue { get; set; }
        public int PriceListId { get; set; }
        public int UnitId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string ItemRegionalName { get; set; }
        public string ItemTypeName { get; set; }
        public string ItemCategoryName { get; set; }
        public string UnitCode { get; set; }
        public decimal? MasterPrice { get; set; }
    }
}
