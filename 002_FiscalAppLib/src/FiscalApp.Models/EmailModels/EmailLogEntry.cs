/*
 * Records one email sent about a referenced record: recipients, subject, the templates used, who
 * sent it and when, and a numeric status with any error message. RefType and RefTrId together
 * identify the record the email was about.
 */
namespace FiscalApp.Models.EmailModels
{
    public class EmailLogEntry
    {
        public int? AttachmentTemplateId { get; set; }
        public string BccEmail { get; set; }
        public string CcEmail { get; set; }
        public int EmailTemplateId { get; set; }
        public string ErrorMessage { get; set; }
        public int Id { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime SentAt { get; set; }
        public int SentByUserId { get; set; }
        public string? SentByUserName { get; set; }
        public int Status { get; set; }
        public string Subject { get; set; }
        public string ToEmail { get; set; }
    }
}
