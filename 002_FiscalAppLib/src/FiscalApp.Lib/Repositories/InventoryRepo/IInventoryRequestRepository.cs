/*
 * Contract for inventory requests: adding, updating, cancelling with a reason and listing them,
 * including the pending requests aimed at a given target warehouse.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IInventoryRequestRepository
    {
        Task<bool> AddAsync(InventoryRequestMaster model);
        Task<bool> UpdateAsync(InventoryRequestMaster model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        /// <summary>
        /// Both conversion calls take the caller's connection and transaction instead of opening
        /// their own, so they run inside whatever transaction the caller holds.
        /// </summary>
        Task<bool> MarkConvertedAsync(int id, int stockTransferId, IDbConnection cn, IDbTransaction transaction);
        Task<bool> ReopenAsync(int id, int stockTransferId, int userId, IDbConnection cn, IDbTransaction transaction);
        Task<InventoryRequestMaster?> GetByIdAsync(int id);
        Task<IEnumerable<InventoryRequestMaster>> GetAllAsync();
        Task<IEnumerable<InventoryRequestMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<IEnumerable<InventoryRequestMaster>> GetPendingForWarehouseAsync(int targetWarehouseId);
    }
}
