/*
 * Declares merging one warehouse into another: a preview for a user, then the merge.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IWarehouseMergeRepository
{
    Task<WarehouseMergeSummary> PreviewAsync(int sourceWarehouseId, int targetWarehouseId, int userId);
    Task<WarehouseMergeSummary> MergeAsync(WarehouseMergeRequest request);
}
