using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Fixed Asset maintenance (FA_Asset) + computed depreciation schedules.
    /// </summary>
    public interface IFixedAssetRepository
    {
        /// <summary>
        /// branchIds has the same role as in IAssetReportRepository: the caller's accessible
        /// branches, which scope the rows returned. The filter narrows within that scope.
        /// </summary>
        Task<List<FixedAsset>> GetFilteredAsync(FixedAssetFilter filter, List<int> branchIds);

        Task<FixedAsset> GetByIdAsync(int id);

        /// <summary>Depreciation schedule computed from the profile over the useful life.</summary>
        Task<List<AssetDepreciationLine>> GetScheduleAsync(int assetId);

        /// <summary>Next auto-generated code (LIB_VchType SeriesNo).</summary>
        Task<string> NextCodeAsync(AssetKind kind = AssetKind.Asset);

        /// <summary>
        /// Returns an int, while UpdateAsync and DeleteAsync return a success flag. Callers must
        /// treat the two kinds of result differently.
        /// </summary>
        Task<int> AddAsync(FixedAsset model);

        /// <summary>
        /// Only the model is passed. Unlike delete, activate and undo-disposal, no acting user is
        /// supplied.
        /// </summary>
        Task<bool> UpdateAsync(FixedAsset model);

        /// <summary>
        /// userId is the acting user, as in ActivateAsync and UndoDisposalAsync.
        /// </summary>
        Task<bool> DeleteAsync(int id, int userId);

        /// <summary>Approve/Activate a Draft asset (posts the acquisition journal when configured).</summary>
        Task<bool> ActivateAsync(int id, int userId);

        /// <summary>Dispose an asset (posts the disposal journal when accounts are configured).</summary>
        Task<bool> DisposeAsync(AssetDisposalRequest request);

        /// <summary>Reverse a disposal and reopen the asset (posts a reversing journal).</summary>
        Task<bool> UndoDisposalAsync(int id, int userId);

        /// <summary>
        /// Prepaid Expenses/Revenues sources from posted Purchase/Sales invoice lines.
        /// Excludes lines already flagged (<c>IsFixedAsset</c>) so nothing is counted twice.
        /// </summary>
        Task<List<PrepaidSourceLine>> GetSourceLinesAsync(string refType, string docNo, List<int> branchIds);
    }
}
