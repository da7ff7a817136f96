/*
 * A list row for one packing record with item, unit, batch, PackedQty, warehouse and branch names,
 * package BOM and staff names, Status and an optional CancelReason.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingListRow
    {
        public int Id { get; set; }
        public DateTime VchDateTime { get; set; }
        /// <summary>
        /// Carries both VchDateTime and CreatedAt as separate DateTime values.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string? UnitCode { get; set; }
        public string? BatchNumber { get; set; }
        public decimal PackedQty { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BranchName { get; set; }
        public string? PackageBOMName { get; set; }
        public string? PackingStaffName { get; set; }
        public PackingRecordStatus Status { get; set; }
        public string? CancelReason { get; set; }
    }
}
