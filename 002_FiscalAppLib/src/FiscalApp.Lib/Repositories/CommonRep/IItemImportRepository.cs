using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// Opening-stock import for New Items (InventoryEntry + stock ledger).
    /// </summary>
    public interface IItemImportRepository
    {
        /// <summary>
        /// Sample workbook for the import; rows reference <c>ItemCode</c>, warehouse <c>GroupCode</c>
        /// and existing batches by <c>BatchNo</c>.
        /// </summary>
        byte[] GenerateSampleTemplate();

        /// <summary>Upload an .xlsx and get a per-row validation grid.</summary>
        Task<ImportPreviewResult> UploadAndPreviewAsync(Stream fileStream, string fileName);

        /// <summary>
        /// Phase 2: posts the validated rows. Existing batches are reused.
        /// </summary>
        Task<ImportExecuteResult> ExecuteImportAsync(ImportExecuteRequest request, int userId);

        /// <summary>
        /// Posts only the window of rows given by skip and take, so a large import can run in
        /// chunks. For example, skip 200 and take 100 covers rows 201 to 300.
        /// </summary>
        Task<ImportExecuteResult> ExecuteBatchAsync(ImportExecuteRequest request, int userId, int skip, int take);
    }
}
