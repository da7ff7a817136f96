/*
 * Holds one ledger line for a party within a group: date, document number, branch, party and party
 * type, debit, credit, balance, narration and the referenced transaction.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupLedgerRow
    {
        public decimal Balance { get; set; }
        public string? BranchName { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public string DocumentNo { get; set; }
        public string? Narration { get; set; }
        public string PartyName { get; set; }
        public string PartyType { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
