/*
 * Carries one stock summary report row: an item's on-hand quantity, average cost and stock value
 * within one warehouse, keyed by ItemId and WarehouseId.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StockSummaryRow
    {
        public decimal AvgCost { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal OnHandQty { get; set; }
        public decimal StockValue { get; set; }
        /// <summary>
        /// Held as a plain int rather than the TrackingMethod enum, so callers cast when comparing.
        /// </summary>
        public int TrackingMethod { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
    }
}
