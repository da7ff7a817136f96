/*
 * One posted ledger line: an account with debit and credit amounts on a date, tied to its source
 * document by RefType and RefTrId, with optional client, item and project.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class JournalEntry
    {
        public int AccId { get; set; }
        public int BranchId { get; set; }
        public int? ClientId { get; set; }
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public int? ItemId { get; set; }
        public string Narration { get; set; }
        public int? ProjectId { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
