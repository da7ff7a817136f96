/*
 * Holds one item for a master list: code, names, part number and barcode, type and category, base
 * unit and unit count, cost and base sell price, sales and purchase tax names, reorder level, rack
 * position, batch-tracking and active flags, and creation time.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ItemListRow
    {
        public string? BarCode { get; set; }
        public decimal BaseSellPrice { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public bool IsActive { get; set; }
        public bool IsBatchTracked { get; set; }
        public string? ItemCode { get; set; }
        public decimal ItemCost { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string? ItemPartNumber { get; set; }
        public string? PurchaseTaxName { get; set; }
        public string? RackPosition { get; set; }
        public string? RegionalName { get; set; }
        public decimal ReorderLevel { get; set; }
        public string? SalesTaxName { get; set; }
        public string? TypeName { get; set; }
        public int UnitCount { get; set; }
    }
}
