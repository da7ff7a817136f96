/*
 * One credit note listed as a sales return: voucher, customer, branch, optional invoice number and
 * reason, and a status code with its text. It carries amount, tax, total and balance; Total and
 * Balance are stored, not computed.
 */
namespace FiscalApp.Models.ReportModels
{
    public class SalesReturnRow
    {
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string BranchName { get; set; }
        public int CreditNoteId { get; set; }
        public string CustomerName { get; set; }
        public string FullVchNo { get; set; }
        public string? InvoiceNo { get; set; }
        public string? Reason { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
