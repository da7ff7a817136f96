/*
 * Holds an order's amounts: discount, round-off, tax, taxable base and total.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOrderTotals
    {
        public decimal DiscountAmount { get; set; }
        public decimal RoundOffAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
