/*
 * E-invoice usage of one company with one partner ASP in one year and month: counts of invoices,
 * credit notes, accepted and rejected.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceUsageRow
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string PartnerAspName { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Invoices { get; set; }
        public int CreditNotes { get; set; }
        public int Accepted { get; set; }
        public int Rejected { get; set; }
    }
}
