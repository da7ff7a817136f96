/*
 * Item contract beyond the shared master operations: filtered paging, bulk edit rows with
 * single-field updates, search with or without warehouse stock, next code per category, units,
 * batches and on-hand quantity per warehouse.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IItemRepository : IMasterRepository<Item>
    {
        Task<PagedResult<Item>> GetPageAsync(string? search, int? typeId, int? categoryId, bool? isActive, int skip, int take, int? subCategoryId = null);
        /// <summary>
        /// Takes the same search and filters as GetPageAsync, with subCategoryId again optional and
        /// defaulting to null.
        /// </summary>
        Task<int> GetPagePositionAsync(int itemId, string? search, int? typeId, int? categoryId, bool? isActive, int? subCategoryId = null);
        Task<PagedResult<ItemBulkEditRow>> GetBulkEditPageAsync(string? search, int? typeId, int? categoryId, int skip, int take, int? subCategoryId = null);
        Task<bool> UpdateFieldAsync(ItemFieldUpdateRequest request);
        Task<IEnumerable<Item>> SearchAsync(string searchQuery, int limit, int[]? itemTypes = null);
        Task<IEnumerable<Item>> SearchWithStockAsync(int warehouseId, string searchQuery, int limit);
        /// <summary>
        /// The next item code may be null, as its nullable return type allows.
        /// </summary>
        Task<string?> GetNextItemCodeAsync(int categoryId);
        Task<List<int>> GetManualBatchItemIdsAsync(IEnumerable<int> itemIds);
        Task<List<ItemUnit>> GetItemUnitsAsync(int itemId);
        Task<List<BatchAllocation>> GetAvailableBatchesAsync(int itemId, int warehouseId);
        Task<List<WarehouseOnHandRow>> GetOnHandByWarehouseAsync(int itemId);
    }
}
