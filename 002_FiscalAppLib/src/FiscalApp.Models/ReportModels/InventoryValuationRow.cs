/*
 * Holds one item's on-hand quantity, average cost and stock value, with its share percentage,
 * category and base unit.
 */
namespace FiscalApp.Models.ReportModels
{
    public class InventoryValuationRow
    {
        public decimal AverageCost { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal OnHandQty { get; set; }
        public decimal SharePercent { get; set; }
        public decimal StockValue { get; set; }
    }
}
