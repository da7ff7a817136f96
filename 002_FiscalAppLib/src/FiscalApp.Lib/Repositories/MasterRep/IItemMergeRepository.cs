/*
 * Declares merging one item into another: a preview for a user, then the merge.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IItemMergeRepository
    {
        Task<ItemMergeSummary> PreviewAsync(int sourceItemId, int targetItemId, int userId);
        Task<ItemMergeSummary> MergeAsync(ItemMergeRequest request);
    }
}
