/*
 * Carries one open customer document's amount, due amount, currency and customer details.
 * SourceType is a free string, not an enum, and DueDate may be null.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class InvoiceDueDto
    {
        public int CurrencyId { get; set; }
        public string CustomerCode { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public decimal DueAmount { get; set; }
        public DateTime? DueDate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public decimal InvoiceAmount { get; set; }
        public string SourceType { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
