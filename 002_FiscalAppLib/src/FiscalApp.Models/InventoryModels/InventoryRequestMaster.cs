/*
 * Holds an inventory request header that names a requesting and a target branch and warehouse,
 * with Status, note, VchNo fields, audit data and its lines.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryRequestMaster
    {
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Details has no initializer and is null until set.
        /// </summary>
        public List<InventoryRequestDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// LinkedStockTransferId is nullable, so a request can exist with no linked transfer id.
        /// </summary>
        public int? LinkedStockTransferId { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// The requesting and target ids are separate plain ints, and each has a nullable display
        /// name beside it.
        /// </summary>
        public int RequestingBranchId { get; set; }
        public string? RequestingBranchName { get; set; }
        public int RequestingWarehouseId { get; set; }
        public string? RequestingWarehouseName { get; set; }
        public InventoryRequestStatus Status { get; set; }
        public int TargetBranchId { get; set; }
        public string? TargetBranchName { get; set; }
        public int TargetWarehouseId { get; set; }
        public string? TargetWarehouseName { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
