/*
 * What is needed to route one company's documents to its partner ASP: base URL, submit path,
 * client id and secret, environment, ASP code, TRN and link status; unlike EInvoicePartnerAsp,
 * which only reports HasSecret, it carries ClientSecret itself.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class FenrezoAspRoute
    {
        public string AspCode { get; set; }
        public string BaseUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public int CompanyId { get; set; }
        public int Environment { get; set; }
        public int PartnerAspId { get; set; }
        public EInvoiceLinkStatus Status { get; set; }
        public string SubmitPath { get; set; }
        public string Trn { get; set; }
    }
}
