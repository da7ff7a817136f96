/*
 * Holds one sales invoice for a detail report: voucher number and date, branch, customer, salesman
 * and currency, sales, tax and total, amount paid and balance due, due date and days overdue, and
 * its mode, status and payment status as integer codes with a status text.
 */
namespace FiscalApp.Models.ReportModels
{
    public class InvoiceDetailsRow
    {
        public decimal BalanceDue { get; set; }
        public string BranchName { get; set; }
        public string? CurrencyCode { get; set; }
        public string CustomerName { get; set; }
        public int DaysOverdue { get; set; }
        public DateTime? DueDate { get; set; }
        public string FullVchNo { get; set; }
        public int InvoiceId { get; set; }
        public int InvoiceMode { get; set; }
        public decimal Paid { get; set; }
        public int PaymentStatus { get; set; }
        public decimal Sales { get; set; }
        public string? SalesManName { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
