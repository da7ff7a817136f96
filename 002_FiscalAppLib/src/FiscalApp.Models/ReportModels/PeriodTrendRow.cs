/*
 * One period of a trend series, labelled and dated by its start, with sales, purchases, their
 * returns, receipts, payments and expenses. The net columns are stored values; no property derives
 * them from the gross ones.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PeriodTrendRow
    {
        public decimal Expenses { get; set; }
        public decimal NetCash { get; set; }
        public decimal NetPurchases { get; set; }
        public decimal NetSales { get; set; }
        public decimal Payments { get; set; }
        public string Period { get; set; }
        public DateTime PeriodStart { get; set; }
        public decimal PurchaseReturns { get; set; }
        public decimal Purchases { get; set; }
        public decimal Receipts { get; set; }
        public decimal Sales { get; set; }
        public decimal SalesReturns { get; set; }
    }
}
