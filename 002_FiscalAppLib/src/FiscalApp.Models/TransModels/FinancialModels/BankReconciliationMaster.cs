/*
 * Holds a bank reconciliation of one bank account to a statement date: beginning, cleared and
 * statement ending balances, the candidate journal lines, an optional branch, voucher numbering, a
 * note, user and time stamps, and a status with a nullable completion time.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankReconciliationMaster
    {
        public int BankAccId { get; set; }
        public string? BankAccName { get; set; }
        public decimal BeginningBalance { get; set; }
        /// <summary>
        /// Nullable, so a reconciliation can be saved without a branch; the user stamps are
        /// nullable too.
        /// </summary>
        public int? BranchId { get; set; }
        public string? BranchName { get; set; }
        public List<BankReconciliationCandidateLine> CandidateLines { get; set; }
        public decimal ClearedBalance { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string? Note { get; set; }
        public DateTime StatementDate { get; set; }
        public decimal StatementEndingBalance { get; set; }
        public ReconciliationStatus Status { get; set; }
        public int? UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
