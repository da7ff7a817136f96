/*
 * Declares storage for assembly requests, with a list filtered by branch and a list of open
 * requests for one warehouse. A materials query takes a whole request and the warehouse ids the
 * caller may see.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IAssemblyRequestRepository
    {
        /// <summary>
        /// Returns an int, while update and cancel return bool.
        /// </summary>
        Task<int> AddAsync(AssemblyRequest model);
        Task<bool> UpdateAsync(AssemblyRequest model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<AssemblyRequest?> GetByIdAsync(int id);
        Task<IEnumerable<AssemblyRequest>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<IEnumerable<AssemblyRequest>> GetOpenForWarehouseAsync(int warehouseId);
        Task<AssemblyRequestMaterials> GetMaterialsAsync(AssemblyRequest request, List<int> accessibleWarehouseIds);
    }
}
