/*
 * Holds a packing record: the item and batch packed, PackedQty, package BOM, warehouse, staff,
 * user, date and detail lines. Details is null until set, and Status defaults to Finalized rather
 * than 0.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingRecord
    {
        public string BatchNumber { get; set; }
        public List<PackingRecordDetail> Details { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int PackageBOMId { get; set; }
        public decimal PackedQty { get; set; }
        public int? PackingStaffId { get; set; }
        public PackingRecordStatus Status { get; set; } = PackingRecordStatus.Finalized;
        public int UserIdAdd { get; set; }
        public DateTime VchDateTime { get; set; }
        public int WarehouseId { get; set; }
    }
}
