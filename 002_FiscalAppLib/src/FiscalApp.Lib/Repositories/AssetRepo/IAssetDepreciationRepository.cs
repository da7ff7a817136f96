using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.NonDBModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Runs month-end depreciation.
    /// </summary>
    public interface IAssetDepreciationRepository
    {
        /// <summary>
        /// What posting for the month you picked would do, without touching the books.
        /// </summary>
        Task<List<AssetDepreciationPreviewRow>> PreviewAsync(System.DateTime runMonth, List<int> branchIds, FiscalApp.Models.AssetKind kind = FiscalApp.Models.AssetKind.FixedAsset);

        /// <summary>
        /// kind defaults to FixedAsset on every method here, so any other kind must be passed on
        /// each call.
        /// </summary>
        Task<AssetDepreciationRun> PostAsync(AssetDepreciationRunRequest request, List<int> branchIds, FiscalApp.Models.AssetKind kind = FiscalApp.Models.AssetKind.FixedAsset);
        Task<bool> UndoAsync(int runId, int userId, FiscalApp.Models.AssetKind kind = FiscalApp.Models.AssetKind.FixedAsset);
        /// <summary>
        /// limit caps how many runs come back.
        /// </summary>
        Task<List<AssetDepreciationRun>> GetRunsAsync(int limit, FiscalApp.Models.AssetKind kind = FiscalApp.Models.AssetKind.FixedAsset);

        /// <summary>
        /// The journal rows of one asset's share in a depreciation run.
        /// </summary>
        Task<List<JournalEntryRow>> GetAssetJournalShareAsync(int runId, int assetId);
    }
}
