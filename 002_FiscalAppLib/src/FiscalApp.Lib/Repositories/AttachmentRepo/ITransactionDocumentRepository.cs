using FiscalApp.Models.AttachmentModels;

namespace FiscalApp.Lib.Repositories.AttachmentRepo
{
    /// <summary>
    /// A transaction attachment is owned by a (refType, refTrId) pair, so listing and upload need
    /// both. Download and delete need only the document id.
    /// </summary>
    public interface ITransactionDocumentRepository
    {
        /// <summary>Metadata list for one transaction (no bytes).</summary>
        Task<IEnumerable<TransactionDocument>> GetForTransactionAsync(
            string refType, int refTrId);

        /// <summary>Stores a file for the transaction.</summary>
        Task<bool> UploadAsync(string refType, int refTrId, string fileName, string fileType,
                               byte[] fileBytes, string? note, int userId);

        /// <summary>Returns (bytes, fileName, contentType) for download.</summary>
        Task<(byte[] Bytes, string FileName, string FileType)?> DownloadAsync(int documentId);

        /// <summary>
        /// Deletes by document id, not by refTrId.
        /// </summary>
        Task<bool> DeleteAsync(int documentId, int userId);
    }
}
