/*
 * Asks for an email about one referenced record; the email and attachment templates are optional,
 * and the sender can add a message, a reply-to address and a copy to self.
 */
namespace FiscalApp.Models.EmailModels
{
    public class SendEmailRequest
    {
        public string? AdditionalMessage { get; set; }
        public int? AttachmentTemplateId { get; set; }
        public string BccEmail { get; set; }
        public string CcEmail { get; set; }
        public int? EmailTemplateId { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public string? ReplyTo { get; set; }
        public bool SendCopyToSelf { get; set; }
        public string ToEmail { get; set; }
        public int UserId { get; set; }
    }
}
