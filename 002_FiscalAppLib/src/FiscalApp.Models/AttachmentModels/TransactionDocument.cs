/*
 * Metadata for a file attached to a transaction named by RefType and RefTrId: name, type, size in
 * bytes, note, uploader and time.
 */
namespace FiscalApp.Models.AttachmentModels
{
    public class TransactionDocument
    {
        public DateTime CreatedAt { get; set; }
        public string FileName { get; set; }
        public long FileSizeBytes { get; set; }
        public string? FileType { get; set; }
        public int Id { get; set; }
        public string? Note { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public string? UploadedByName { get; set; }
        public int? UserIdAdd { get; set; }
    }
}
