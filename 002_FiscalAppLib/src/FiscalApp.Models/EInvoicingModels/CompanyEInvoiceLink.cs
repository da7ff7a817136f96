/*
 * A company's link to an e-invoicing partner ASP: partner id, name and code, environment, TRN,
 * optional ASP VAT id, user email and client id, whether an API user exists, link status,
 * activation time, last message, and document counts for this month and in total.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class CompanyEInvoiceLink
    {
        public int CompanyId { get; set; }
        public int PartnerAspId { get; set; }
        public string PartnerAspName { get; set; }
        public string AspCode { get; set; }
        public int Environment { get; set; }
        public string Trn { get; set; }
        public string? AspVatId { get; set; }
        public string? AspUserEmail { get; set; }
        public string? ClientId { get; set; }
        public bool HasApiUser { get; set; }
        public EInvoiceLinkStatus Status { get; set; }
        public DateTime? ActivatedAt { get; set; }
        public string? LastMessage { get; set; }
        public int DocumentsThisMonth { get; set; }
        public int DocumentsTotal { get; set; }
    }
}
