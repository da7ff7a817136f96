/*
 * Asks to move one warehouse to another branch, on behalf of UserId.
 */
namespace FiscalApp.Models.MasterModels
{
    public class WarehouseBranchMoveRequest
    {
        public int TargetBranchId { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
    }
}
