/*
 * Holds the on-hand stock of one item batch in one warehouse, with average cost and stock value,
 * BatchNumber and ManBatchNumber, and the expiry, best-before and alert dates.
 */
namespace FiscalApp.Models.ReportModels
{
    public class BatchStockRow
    {
        public DateTime? AlertDate { get; set; }
        public decimal AvgCost { get; set; }
        public string? BaseUnitCode { get; set; }
        public string BatchNumber { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? ManBatchNumber { get; set; }
        public decimal OnHandQty { get; set; }
        public decimal StockValue { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
    }
}
