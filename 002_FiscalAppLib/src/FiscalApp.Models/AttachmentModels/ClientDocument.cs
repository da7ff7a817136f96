/*
 * Metadata for a file attached to a client: name, type, size in bytes, note, uploader and time;
 * the file content is not held in this class.
 */
namespace FiscalApp.Models.AttachmentModels
{
    public class ClientDocument
    {
        public int ClientId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string FileName { get; set; }
        public long FileSizeBytes { get; set; }
        public string? FileType { get; set; }
        public int Id { get; set; }
        public string? Note { get; set; }
        public string? UploadedByName { get; set; }
        public int? UserIdAdd { get; set; }
    }
}
