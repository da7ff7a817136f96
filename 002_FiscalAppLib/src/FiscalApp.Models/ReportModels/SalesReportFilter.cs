/*
 * Filter for sales reports: a date range, customer, salesman, item and category scopes, an invoice
 * mode and a switch for netting returns. It also holds the period, measure, compare and grouping
 * choices for trend output, whose types come from the imported sales models namespace.
 */
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Models.ReportModels
{
    public class SalesReportFilter
    {
        public int? CategoryId { get; set; }
        public SalesTrendCompare Compare { get; set; }
        public int? CustomerId { get; set; }
        public DateTime FromDate { get; set; }
        public int? InvoiceMode { get; set; }
        public int? ItemId { get; set; }
        public SalesTrendMeasure Measure { get; set; }
        public bool NetOfReturns { get; set; }
        public SalesReportPeriod Period { get; set; }
        public int? SalesManId { get; set; }
        public int? SubCategoryId { get; set; }
        public DateTime ToDate { get; set; }
        public SalesTrendGroupBy TrendGroupBy { get; set; }
    }
}
