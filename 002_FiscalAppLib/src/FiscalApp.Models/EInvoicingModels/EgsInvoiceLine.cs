/*
 * One invoice line for EGS submission: item name, quantity, price, discount, tax rate, VAT
 * exclusion flag with exemption reason and code, and TrId.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EgsInvoiceLine
    {
        public decimal Discount { get; set; }
        public bool ExcludeVat { get; set; }
        public string ItemName { get; set; }
        public decimal Price { get; set; }
        public decimal Qty { get; set; }
        public string TaxExcemptReason { get; set; }
        public string TaxExcemptReasonCode { get; set; }
        public decimal TaxRate { get; set; }
        public int TrId { get; set; }
    }
}
