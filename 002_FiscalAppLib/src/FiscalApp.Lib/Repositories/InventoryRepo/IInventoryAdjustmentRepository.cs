/*
 * Declares add, update, read, cancel and delete calls for inventory adjustments. The filtered list
 * is bounded by branch ids. Cancel takes a reason, while delete takes only the user id.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IInventoryAdjustmentRepository
    {
        Task<bool> AddAsync(InventoryAdjustmentMaster model);
        Task<bool> UpdateAsync(InventoryAdjustmentMaster model);
        Task<InventoryAdjustmentMaster?> GetByIdAsync(int id);
        Task<IEnumerable<InventoryAdjustmentMaster>> GetAllAsync();
        Task<IEnumerable<InventoryAdjustmentMaster>> GetFiltered(
            TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<bool> DeleteAsync(int id, int userId);
    }
}
