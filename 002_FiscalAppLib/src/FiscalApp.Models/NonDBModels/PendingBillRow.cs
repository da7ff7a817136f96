/*
 * Holds one pending vendor bill: bill amount, paid amount, balance due, voucher number and date,
 * days overdue, and the vendor's id and name. DueDate may be null.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class PendingBillRow
    {
        public decimal BalanceDue { get; set; }
        public decimal BillAmount { get; set; }
        public int DaysOverdue { get; set; }
        public DateTime? DueDate { get; set; }
        public string FullVchNo { get; set; }
        public decimal PaidAmount { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
