using FiscalApp.Models.AttachmentModels;

namespace FiscalApp.Lib.Repositories.AttachmentRepo
{
    /// <summary>
    /// Attachments are keyed by vendor/customer id. Only DownloadAsync returns file bytes; the list
    /// call returns metadata only.
    /// </summary>
    public interface IClientDocumentRepository
    {
        /// <summary>Metadata list for one vendor/customer (no bytes).</summary>
        Task<IEnumerable<ClientDocument>> GetForVendorAsync(int clientId);

        /// <summary>Stores a file for the vendor/customer.</summary>
        Task<bool> UploadAsync(int clientId, string fileName, string fileType,
                               byte[] fileBytes, string? note, int userId);

        /// <summary>Returns (bytes, fileName, contentType) for download.</summary>
        Task<(byte[] Bytes, string FileName, string FileType)?> DownloadAsync(int documentId);

        /// <summary>
        /// Takes a document id, not the client id. userId is the acting user.
        /// </summary>
        Task<bool> DeleteAsync(int documentId, int userId);
    }
}
