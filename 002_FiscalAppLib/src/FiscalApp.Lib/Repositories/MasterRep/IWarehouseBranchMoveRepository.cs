/*
 * Contract for moving a warehouse to another branch: a summary preview, then the move by request.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IWarehouseBranchMoveRepository
    {
        Task<WarehouseBranchMoveSummary> PreviewAsync(int warehouseId, int targetBranchId, int userId);
        Task<WarehouseBranchMoveSummary> MoveAsync(WarehouseBranchMoveRequest request);
    }
}
