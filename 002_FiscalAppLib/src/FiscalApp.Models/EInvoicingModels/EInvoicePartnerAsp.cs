/*
 * A partner ASP set up for e-invoicing: code, name, base URL, optional submit path and plan
 * reference, client id, environment, note, active flag, the number of companies using it, and
 * HasSecret, which reports a secret without carrying it.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoicePartnerAsp
    {
        public string AspCode { get; set; }
        public string BaseUrl { get; set; }
        public string ClientId { get; set; }
        public int Environment { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public string? PlanRef { get; set; }
        public string? SubmitPath { get; set; }
        public bool HasSecret { get; set; }
        public int CompanyCount { get; set; }
    }
}
