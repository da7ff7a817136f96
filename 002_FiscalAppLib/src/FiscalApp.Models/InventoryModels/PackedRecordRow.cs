/*
 * A display row for one packing record: date, item, BatchNumber and ManBatchNumber, expiry and
 * best-before dates, PackedQty, and the package BOM and staff names.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackedRecordRow
    {
        public int Id { get; set; }
        public DateTime VchDateTime { get; set; }
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string? BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public decimal PackedQty { get; set; }
        public string? PackageBOMName { get; set; }
        public string? PackingStaffName { get; set; }
    }
}
