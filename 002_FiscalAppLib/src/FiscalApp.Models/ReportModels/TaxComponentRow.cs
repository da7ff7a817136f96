/*
 * One component of a tax breakdown: the component tax id, name and rate, a Direction string, and
 * taxable and tax amounts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxComponentRow
    {
        public string ComponentName { get; set; }
        public decimal ComponentRate { get; set; }
        public int ComponentTaxId { get; set; }
        public string Direction { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
    }
}
