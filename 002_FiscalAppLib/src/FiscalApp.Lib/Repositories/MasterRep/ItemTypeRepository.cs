/*
 * Exposes the item type lookup table for reading only. GetAllAsync and GetByIdAsync query the
 * table, and GetActiveAsync just returns GetAllAsync. Every write and validation member required
 * by the repository contract throws NotSupportedException.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Repository for ItemType (read-only, preloaded reference data).
    /// </summary>
    public class ItemTypeRepository(ITenantContext tenantContext) : MasterBase(tenantContext), IMasterRepository<ItemType>
    {
        public async Task<IEnumerable<ItemType>> GetAllAsync()
        {
            // Rows come back in SortOrder order, so callers receive the table's defined display
            // order.
            SqlQuery = @"SELECT `Id`, `TypeName`, `SortOrder` FROM `TblItemType` ORDER BY `SortOrder` ASC;";
            return await GetDataListAsync<ItemType>(SqlQuery);
        }

        public Task<IEnumerable<ItemType>> GetActiveAsync()
        {
            // The query has no status column, so "active" here means every row.
            return GetAllAsync();
        }

        public async Task<ItemType?> GetByIdAsync(int id)
        {
            SqlQuery = @"SELECT `Id`, `TypeName`, `SortOrder` FROM `TblItemType` WHERE `Id` = @Id;";
            return await GetDataSingleAsync<ItemType>(SqlQuery, new { Id = id });
        }

        public Task<bool> AddAsync(ItemType model)
        {
            // This method is not async, so the exception is thrown at the call itself rather than
            // being stored in a returned task.
            throw new NotSupportedException("Item types are preloaded and cannot be added.");
        }

        public Task<bool> UpdateAsync(ItemType model)
        {
            throw new NotSupportedException("Item types are preloaded and cannot be modified.");
        }

        public Task<bool> DeleteAsync(int id)
        {
            throw new NotSupportedException("Item types are preloaded and cannot be deleted.");
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            throw new NotSupportedException("Item types do not support status toggling.");
        }

        public Task<bool> ValidateAndOptimizeModelAsync(ItemType model)
        {
            throw new NotSupportedException("Item types are not validated for write operations.");
        }
    }
}
