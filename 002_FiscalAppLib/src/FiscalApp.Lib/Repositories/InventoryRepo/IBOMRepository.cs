/*
 * Declares storage for BOM masters, which can be read by id or by code. A copy flow first lists
 * candidate items for a BOM, optionally narrowed by search text, then copies the BOM to the chosen
 * item ids.
 */
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IBOMRepository
    {
        Task<bool> AddAsync(BOMMaster model);
        Task<bool> UpdateAsync(BOMMaster model);
        Task<BOMMaster?> GetByIdAsync(int id);
        Task<IEnumerable<BOMMaster>> GetAllAsync();
        Task<BOMMaster?> GetByCodeAsync(string code);
        Task<bool> DeleteAsync(int id, int userId);

        Task<string?> GetItemCodeAsync(int itemId);
        Task<IEnumerable<BOMCopyCandidate>> GetCopyCandidatesAsync(int bomId, string? search);
        Task<BOMCopyResult> CopyToItemsAsync(int bomId, List<int> itemIds, int userId);
    }
}
