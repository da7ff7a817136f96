/*
 * A tenant's outgoing mail account: SMTP host, port, login and SSL flag, plus the sender address,
 * display name and default reply-to address.
 */
namespace FiscalApp.Models.EmailModels
{
    public class TenantEmailAccount
    {
        public string DefaultReplyTo { get; set; }
        public string FromDisplayName { get; set; }
        public string FromEmail { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string SmtpHost { get; set; }
        public string SmtpPassword { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public bool UseSsl { get; set; }
    }
}
