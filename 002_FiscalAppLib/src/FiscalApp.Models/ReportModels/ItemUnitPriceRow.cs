/*
 * Holds one unit of an item with its pack size, sell price and barcode, flags for whether it is
 * the base unit or the default sales or purchase unit, and the item's base unit code.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ItemUnitPriceRow
    {
        public string? BarCode { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public bool IsBase { get; set; }
        public bool IsDefaultPurchase { get; set; }
        public bool IsDefaultSales { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal Pack { get; set; }
        public decimal SellPrice { get; set; }
        public string? UnitCode { get; set; }
    }
}
