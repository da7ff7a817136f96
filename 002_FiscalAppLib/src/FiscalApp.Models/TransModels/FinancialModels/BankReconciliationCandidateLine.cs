/*
 * Holds one journal entry a bank reconciliation can match: its long id, date, reference,
 * narration, debit and credit, and a cleared flag.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankReconciliationCandidateLine
    {
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public bool IsCleared { get; set; }
        public long JournalEntryId { get; set; }
        public string? Narration { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
