/*
 * Describes one batch's share of a stock movement, as in StockMovementRequest.ManualAllocations.
 * It carries the batch number and ManBatchNumber, optional expiry, best-before and alert dates, a
 * quantity, a remaining quantity and a stock status.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.NonDBModels
{
    public class BatchAllocation
    {
        public string BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public DateTime? AlertDate { get; set; }
        public decimal Qty { get; set; }
        public decimal RemainingQty { get; set; }
        public StockStatus StockStatus { get; set; }
    }
}
