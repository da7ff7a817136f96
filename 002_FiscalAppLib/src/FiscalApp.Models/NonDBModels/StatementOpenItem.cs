/*
 * Holds one open document on a statement: voucher number and date, optional due date, original
 * amount, amount paid, balance due and days overdue. It is the open-item row of both
 * CustomerStatementResult and VendorStatementResult.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class StatementOpenItem
    {
        public string FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal BalanceDue { get; set; }
        public int DaysOverdue { get; set; }
    }
}
