/*
 * An item checked against its reorder level: on-hand quantity, reorder level, shortfall and status
 * text, plus category, unit and preferred vendor. Shortfall is stored, not derived here.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReorderRow
    {
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal OnHandQty { get; set; }
        public string? PreferredVendor { get; set; }
        public decimal ReorderLevel { get; set; }
        public decimal Shortfall { get; set; }
        public string StockStatusText { get; set; }
    }
}
