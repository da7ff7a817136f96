/*
 * Customer count and net sales, current and compare, for one retention status.
 */
namespace FiscalApp.Models.ReportModels
{
    public class RetentionStatusSummary
    {
        public decimal CompareNetSales { get; set; }
        public int Customers { get; set; }
        public decimal NetSales { get; set; }
        public RetentionStatus Status { get; set; }
    }
}
