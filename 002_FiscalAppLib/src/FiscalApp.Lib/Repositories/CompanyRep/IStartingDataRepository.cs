using FiscalApp.Models.CompanyModels;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    /// <summary>
    /// Opening-data import — the /staff Starting Data screen. Charts / Accounts /
    /// Vouchers / Opening Balances / Opening Stocks each validate an uploaded
    /// workbook server-side and import it.
    /// </summary>
    public interface IStartingDataRepository
    {
        /// <summary>CompanyUserId + connection sanity — drives the Outlet Id column and button gating.</summary>
        Task<StartingDataInfo> GetInfoAsync();

        /// <summary>
        /// Validates an uploaded workbook.
        /// </summary>
        Task<StartingDataPreview> PreviewAsync(string kind, Stream file, string fileName);

        /// <summary>
        /// Runs the import. <see cref="StartingDataImportResult"/>.Bytes
        /// null = nothing was executed.
        /// </summary>
        Task<StartingDataImportResult> ImportAsync(string kind, StartingDataImportRequest request);

        /// <summary>Header-only sample file for the given kind.</summary>
        byte[] BuildSampleFile(string kind);
    }
}
