/*
 * Sales totals for one labelled period with its start date: invoice count, gross sales, discount,
 * sales, returns, net, tax and sales with tax, each stored independently.
 */
namespace FiscalApp.Models.ReportModels
{
    public class SalesSummaryRow
    {
        public decimal Discount { get; set; }
        public decimal GrossSales { get; set; }
        public int InvoiceCount { get; set; }
        public decimal NetSales { get; set; }
        public string Period { get; set; }
        public DateTime PeriodStart { get; set; }
        public decimal Returns { get; set; }
        public decimal Sales { get; set; }
        public decimal SalesWithTax { get; set; }
        public decimal Tax { get; set; }
    }
}
