using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Adjustments to a single asset: list, preview, post and undo.
    /// </summary>
    public interface IAssetAdjustmentRepository
    {
        Task<List<FiscalApp.Models.AssetModels.AssetAdjustment>> GetByAssetAsync(int assetId);
        Task<FiscalApp.Models.AssetModels.AssetAdjustment> GetByIdAsync(int id);

        /// <summary>What posting would do, without touching the books.</summary>
        Task<FiscalApp.Models.AssetModels.AssetAdjustmentPreview> PreviewAsync(FiscalApp.Models.AssetModels.AssetAdjustmentRequest request);

        /// <summary>
        /// Writes the adjustment the preview described.
        /// </summary>
        Task<int> PostAsync(FiscalApp.Models.AssetModels.AssetAdjustmentRequest request);
        /// <summary>
        /// Takes the acting user's id along with the adjustment id.
        /// </summary>
        Task<bool> UndoAsync(int id, int userId);

        /// <summary>
        /// Links an asset bill's costs to its assets, on the caller's connection and transaction;
        /// <paramref name="before"/> holds the bill's asset lines as they were before the save.
        /// </summary>
        Task ApplyBillCostsAsync(IDbConnection cn, IDbTransaction transaction, int billId,
            Dictionary<int, FiscalApp.Lib.Helpers.FixedAssetBillSync.ActiveAssetLine> before,
            FiscalApp.Models.AssetCorrectionMode mode, System.DateTime date, int userId);
    }
}
