/*
 * One ledger line for an account: date, document number, debit, credit and balance, with the
 * journal id and a referenced record given by RefType and RefTrId. PostedAccName and
 * PostedAccNumber name a second account beside AccName, and party, branch and narration are
 * optional.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AccountTransactionRow
    {
        public int AccId { get; set; }
        public string? AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal Balance { get; set; }
        public string? BranchName { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public string DocumentNo { get; set; }
        public int JournalId { get; set; }
        public string? Narration { get; set; }
        public string? PartyName { get; set; }
        public string? PostedAccName { get; set; }
        public string? PostedAccNumber { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
