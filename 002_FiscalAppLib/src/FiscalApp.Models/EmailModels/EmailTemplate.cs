/*
 * An email template for one voucher type, with HTML body, subject, optional default CC and BCC,
 * and active and default flags.
 */
namespace FiscalApp.Models.EmailModels
{
    public class EmailTemplate
    {
        public string BodyHtml { get; set; }
        public string? DefaultBcc { get; set; }
        public string? DefaultCc { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public int? UserIdAdd { get; set; }
        public int VchTypeId { get; set; }
    }
}
