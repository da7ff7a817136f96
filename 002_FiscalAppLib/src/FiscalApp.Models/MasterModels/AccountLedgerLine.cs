/*
 * One ledger line: date, FullVchNo, narration, reference, branch name, debit and credit amounts,
 * SignedDelta and RunningBalance, all amounts decimal.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AccountLedgerLine
    {
        public string? BranchName { get; set; }
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public string FullVchNo { get; set; }
        public string Narration { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public decimal RunningBalance { get; set; }
        public decimal SignedDelta { get; set; }
        public DateTime TranDate { get; set; }
    }
}
