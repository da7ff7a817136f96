/*
 * A row giving an item, its unit code, a batch with optional ManBatchNumber and expiry, and the
 * RemainingQty.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingQueueRow
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string? UnitCode { get; set; }
        public string BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal RemainingQty { get; set; }
    }
}
