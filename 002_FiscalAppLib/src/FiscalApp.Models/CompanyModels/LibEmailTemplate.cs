/*
 * A library email template for one voucher type: name, subject, HTML body, built-in and active
 * flags, timestamps, and the optional source company id and name.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class LibEmailTemplate
    {
        public int Id { get; set; }
        public int VchTypeId { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public string BodyHtml { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsActive { get; set; }
        public int? SourceCompanyId { get; set; }
        public string? SourceCompanyName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
