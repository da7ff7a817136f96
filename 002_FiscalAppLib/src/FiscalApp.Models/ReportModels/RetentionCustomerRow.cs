/*
 * One customer's retention record: net sales in the period and in the compare period, nullable
 * first and last invoice dates, and a status.
 */
namespace FiscalApp.Models.ReportModels
{
    public class RetentionCustomerRow
    {
        public string? Code { get; set; }
        public decimal CompareNetSales { get; set; }
        public int CustomerId { get; set; }
        public DateTime? FirstInvoiceDate { get; set; }
        public DateTime? LastInvoiceDate { get; set; }
        public string Name { get; set; }
        public decimal NetSales { get; set; }
        public RetentionStatus Status { get; set; }
    }
}
