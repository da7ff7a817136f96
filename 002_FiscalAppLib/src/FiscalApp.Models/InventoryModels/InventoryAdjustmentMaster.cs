/*
 * Holds an inventory adjustment header: branch and warehouse, Reason, Status, note, VchNo fields,
 * audit times and users, and its detail lines.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryAdjustmentMaster
    {
        /// <summary>
        /// This is a plain int, so when not set it is 0 rather than null.
        /// </summary>
        public int AccIdInventoryAdjustmentOverride { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Details has no initializer and is null until set.
        /// </summary>
        public List<InventoryAdjustmentDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public InventoryAdjustmentReason Reason { get; set; }
        public InventoryAdjustmentStatus Status { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
    }
}
