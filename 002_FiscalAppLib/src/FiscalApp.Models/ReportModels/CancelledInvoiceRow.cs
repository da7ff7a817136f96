/*
 * Holds one cancelled sales invoice for a report: voucher number and date, branch, customer and
 * salesman, amount, tax and total, who created and cancelled it and when, and the reason with its
 * group.
 */
namespace FiscalApp.Models.ReportModels
{
    public class CancelledInvoiceRow
    {
        public decimal Amount { get; set; }
        public string BranchName { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string? CancelledByName { get; set; }
        public string? CancelReason { get; set; }
        public string? CreatedByName { get; set; }
        public string CustomerName { get; set; }
        public string FullVchNo { get; set; }
        public int InvoiceId { get; set; }
        public string ReasonGroup { get; set; }
        public string? SalesmanName { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
