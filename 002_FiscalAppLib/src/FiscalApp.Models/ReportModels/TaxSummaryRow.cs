/*
 * Tax totals grouped by tax and Category: the tax's name and rate, a document count, and summed
 * taxable, tax and total amounts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxSummaryRow
    {
        public string Category { get; set; }
        public int DocumentCount { get; set; }
        public decimal TaxAmount { get; set; }
        public int TaxId { get; set; }
        public string TaxName { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
