/*
 * Carries a build assembly document: the BOM and item produced, OutputQty and unit, Multiplier,
 * TotalMaterialCost, status, branch and warehouse, VchNo fields, audit data, detail lines and
 * output batch allocations.
 */
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class BuildAssemblyMaster
    {
        /// <summary>
        /// AssemblyRequestId is nullable, so a build can exist with no linked request id.
        /// </summary>
        public int? AssemblyRequestId { get; set; }
        public int BOMId { get; set; }
        public string? BOMName { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Details and OutputBatchAllocations have no initializer and stay null until set.
        /// </summary>
        public List<BuildAssemblyDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string? ItemToProduceCode { get; set; }
        public int ItemToProduceId { get; set; }
        public string? ItemToProduceName { get; set; }
        /// <summary>
        /// Uses InventoryTrackingMethod, whose many names collapse onto only two stored values, 1
        /// and 2.
        /// </summary>
        public InventoryTrackingMethod ItemToProduceTrackingMethod { get; set; }
        public decimal Multiplier { get; set; }
        public string Note { get; set; }
        public List<BatchAllocation> OutputBatchAllocations { get; set; }
        public decimal OutputQty { get; set; }
        public string? OutputUnitCode { get; set; }
        public int OutputUnitId { get; set; }
        public int? ProductionStaffId { get; set; }
        public BuildAssemblyStatus Status { get; set; }
        public decimal TotalMaterialCost { get; set; }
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
