/*
 * Holds one refund paid to a party: voucher number and date, branch, amount, the account it was
 * paid from, and a note.
 */
namespace FiscalApp.Models.ReportModels
{
    public class CreditRefundRow
    {
        public decimal Amount { get; set; }
        public string BranchName { get; set; }
        public string FullVchNo { get; set; }
        public string? Note { get; set; }
        public string? PaidFromAccName { get; set; }
        public string PartyName { get; set; }
        public int RefundId { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
