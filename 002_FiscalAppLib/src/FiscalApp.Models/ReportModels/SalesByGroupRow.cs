/*
 * Sales for one group: invoice count, sales, returns, net sales, tax, sales with tax and share
 * percent. The net and taxed figures are stored, not computed.
 */
namespace FiscalApp.Models.ReportModels
{
    public class SalesByGroupRow
    {
        public string? GroupCode { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public int InvoiceCount { get; set; }
        public decimal NetSales { get; set; }
        public decimal Returns { get; set; }
        public decimal Sales { get; set; }
        public decimal SalesWithTax { get; set; }
        public decimal SharePercent { get; set; }
        public decimal Tax { get; set; }
    }
}
