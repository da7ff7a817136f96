/*
 * Input for previewing template HTML and subject for a company and voucher type, with a currency
 * code and an optional base64 logo.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplatePreviewRequest
    {
        public int CompanyId { get; set; }
        public string CurrencyCode { get; set; }
        public string Html { get; set; }
        public bool IsEmail { get; set; }
        public string? LogoBase64 { get; set; }
        public string Subject { get; set; }
        public int VchTypeId { get; set; }
    }
}
