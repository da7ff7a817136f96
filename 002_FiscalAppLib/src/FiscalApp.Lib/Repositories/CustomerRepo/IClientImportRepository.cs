using System.Threading.Tasks;
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Lib.Repositories.CustomerRepo
{
    /// <summary>
    /// Party import / export for vendors and customers.
    /// </summary>
    public interface IClientImportRepository
    {
        /// <summary>Upload an .xlsx and get a per-row validation grid.</summary>
        Task<ClientImportPreviewResult> UploadPreviewAsync(Stream fileStream, char typeCode);

        /// <summary>
        /// Runs the whole import in one call. ExecuteBatchAsync takes the same request and typeCode
        /// and processes one skip/take chunk, reporting NextSkip and IsComplete.
        /// </summary>
        Task<ClientImportExecuteResult> ExecuteAsync(ClientImportExecuteRequest request, char typeCode, int userId);

        /// <summary>
        /// Processes one chunk; response carries NextSkip/IsComplete.
        /// </summary>
        Task<ClientImportExecuteResult> ExecuteBatchAsync(ClientImportExecuteRequest request, char typeCode, int userId, int skip, int take);

        /// <summary>Opening balances import, one chunk at a time.</summary>
        Task<OpeningBalanceImportResult> ImportOpeningBalancesBatchAsync(OpeningBalanceImportRequest request, char typeCode, int userId, int skip, int take);

        /// <summary>Template for the opening balances import — download, fill in, upload.</summary>
        Task<byte[]> BuildOpeningBalanceTemplateAsync(char typeCode, int userId);
    }
}
