/*
 * Contract behind packing: a warehouse's packing queue, its packed records over a date range, the
 * center list and detail by accessible branch ids, records waiting, batch expiry edits, cancelling
 * and finalizing.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

public interface IPackingRecordRepository
{
    Task<List<PackedRecordRow>> GetPackedRecordsAsync(int warehouseId, DateTime fromDate, DateTime toDate);
    Task<List<PackingQueueRow>> GetPackingQueueAsync(int warehouseId);
    Task<bool> UpdateBatchDatesAsync(int itemId, string batchNumber, DateTime? expiryDate, int userId);
    Task<List<PackingListRow>> GetCenterListAsync(TransactionListFilter filter, List<int> accessibleBranchIds);
    Task<PackingDetailView?> GetCenterDetailAsync(int id, List<int> accessibleBranchIds);
    Task<List<PackingWaitingRow>> GetWaitingAsync(List<int> accessibleBranchIds, int? warehouseId);
    Task<bool> CancelAsync(int id, string reason, int userId);
    Task<int> FinalizeAsync(PackingRecord model);
    /// <summary>
    /// Batch lookup here is keyed by a build assembly id, not by an item.
    /// </summary>
    Task<List<AvailableBatch>> GetBatchesForAssembly(int buildAssemblyId);
}
