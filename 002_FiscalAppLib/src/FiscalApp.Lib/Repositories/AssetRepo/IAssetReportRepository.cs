using System.Collections.Generic;
using System.Threading.Tasks;
using FiscalApp.Models.AssetModels;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Read-only Fixed Asset reports over FA_Asset / FA_AssetLedger.
    /// </summary>
    public interface IAssetReportRepository
    {
        /// <summary>Register of assets, scoped to accessible branch ids.</summary>
        Task<List<AssetRegisterRow>> GetRegisterAsync(AssetReportFilter filter, List<int> branchIds);

        /// <summary>Depreciation schedule — open periods (computed) + posted periods (ledger).</summary>
        Task<List<AssetScheduleRow>> GetScheduleAsync(AssetReportFilter filter, List<int> branchIds);

        /// <summary>Additions / Disposals / Transfers movement report.</summary>
        Task<List<AssetMovementRow>> GetMovementAsync(AssetReportFilter filter, List<int> branchIds);
    }
}
