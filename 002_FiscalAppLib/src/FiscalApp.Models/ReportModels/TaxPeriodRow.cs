/*
 * One month of a tax period report, keyed by Year and Month with a Period label, holding output
 * tax, input tax and net tax.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxPeriodRow
    {
        public decimal InputTax { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Stored as set, not derived here from OutputTax and InputTax.
        /// </summary>
        public decimal NetTax { get; set; }
        public decimal OutputTax { get; set; }
        public string Period { get; set; }
        public decimal PurchasesTaxable { get; set; }
        public decimal SalesTaxable { get; set; }
        public int Year { get; set; }
    }
}
