/*
 * Contract for inventory usage documents: add, update, read, and list filtered by the caller's
 * accessible branch ids, plus cancel with a reason and delete, both given the acting user's id.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

public interface IInventoryUsageRepository
{
    Task<bool> AddAsync(InventoryUsageMaster model);
    Task<bool> UpdateAsync(InventoryUsageMaster model);
    Task<InventoryUsageMaster?> GetByIdAsync(int id);
    Task<IEnumerable<InventoryUsageMaster>> GetAllAsync();
    Task<IEnumerable<InventoryUsageMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
    Task<bool> CancelAsync(int id, string reason, int userId);
    Task<bool> DeleteAsync(int id, int userId);
}
