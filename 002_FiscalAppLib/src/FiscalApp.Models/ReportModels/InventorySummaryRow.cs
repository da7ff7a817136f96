/*
 * Holds one item's stock movement for a period: opening quantity, quantities in and out, and
 * closing quantity, with its base unit code, reorder level and a stock status text.
 */
namespace FiscalApp.Models.ReportModels
{
    public class InventorySummaryRow
    {
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public decimal ClosingQty { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal OpeningQty { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal ReorderLevel { get; set; }
        public string StockStatusText { get; set; }
    }
}
