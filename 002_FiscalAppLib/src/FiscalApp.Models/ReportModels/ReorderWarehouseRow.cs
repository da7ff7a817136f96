/*
 * Reorder row broken out by warehouse.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReorderWarehouseRow
    {
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? PreferredVendor { get; set; }
        /// <summary>
        /// Quantities keyed by an int. The dictionary starts as null, and TotalQty is stored
        /// separately rather than summed from it.
        /// </summary>
        public Dictionary<int, decimal> QtyByWarehouse { get; set; }
        public decimal ReorderLevel { get; set; }
        public decimal Shortfall { get; set; }
        public string StockStatusText { get; set; }
        public decimal TotalQty { get; set; }
    }
}
