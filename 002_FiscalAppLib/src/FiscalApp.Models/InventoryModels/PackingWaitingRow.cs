/*
 * A row that places one item batch by warehouse and branch, with unit, BatchNumber, optional
 * ManBatchNumber, expiry and ProducedAt dates, and RemainingQty.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingWaitingRow
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BranchName { get; set; }
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string? UnitCode { get; set; }
        public string BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ProducedAt { get; set; }
        public decimal RemainingQty { get; set; }
    }
}
