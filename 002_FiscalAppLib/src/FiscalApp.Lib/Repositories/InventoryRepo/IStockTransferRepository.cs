/*
 * Declares the stock transfer data operations: adding, updating, accepting and cancelling a
 * transfer, and reading transfers by id, all at once, through a list filter limited to given
 * branch ids, or by source or destination warehouse.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

public interface IStockTransferRepository
{
    Task<bool> AddAsync(StockTransferMaster model);
    Task<bool> AcceptAsync(int id, int acceptedByUserId);
    Task<StockTransferMaster?> GetByIdAsync(int id);
    Task<IEnumerable<StockTransferMaster>> GetAllAsync();
    Task<IEnumerable<StockTransferMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
    Task<bool> UpdateAsync(StockTransferMaster model);
    Task<bool> CancelAsync(int id, string reason, int userId);
    Task<IEnumerable<StockTransferMaster>> GetBySourceWarehouseAsync(int warehouseId, TransactionListFilter filter);
    Task<IEnumerable<StockTransferMaster>> GetByDestWarehouseAsync(int warehouseId, TransactionListFilter filter);
}
