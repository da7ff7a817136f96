/*
 * Declares storage for build assembly records and two BOM lookups by item. One lookup returns a
 * nullable result for the applicable BOM. The other returns a list of every BOM for the item.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IBuildAssemblyRepository
    {
        Task<bool> AddAsync(BuildAssemblyMaster model);
        Task<bool> UpdateAsync(BuildAssemblyMaster model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<bool> DeleteAsync(int id, int userId);
        Task<BuildAssemblyMaster?> GetByIdAsync(int id);
        Task<IEnumerable<BuildAssemblyMaster>> GetAllAsync();
        Task<IEnumerable<BuildAssemblyMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<BOMMaster?> GetApplicableBOMAsync(int itemId);
        Task<IEnumerable<BOMMaster>> GetBOMsForItemAsync(int itemId);
    }
}
