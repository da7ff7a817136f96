/*
 * Carries one assembly request as plain settable properties: the BOM and item to make, quantity
 * and unit, branch and warehouse, priority, status and target date, plus VchNo fields and audit
 * users.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class AssemblyRequest
    {
        public int BOMId { get; set; }
        public int BranchId { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public int ItemToProduceId { get; set; }
        public string Note { get; set; }
        public AssemblyRequestPriority Priority { get; set; }
        /// <summary>
        /// ProductionStaffId and UserIdModify are nullable ints, so they can stay null. The other
        /// ids are plain ints and read 0 when not assigned.
        /// </summary>
        public int? ProductionStaffId { get; set; }
        public decimal Qty { get; set; }
        public AssemblyRequestStatus Status { get; set; }
        public DateTime TargetDate { get; set; }
        public int UnitId { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int WarehouseId { get; set; }
    }
}
