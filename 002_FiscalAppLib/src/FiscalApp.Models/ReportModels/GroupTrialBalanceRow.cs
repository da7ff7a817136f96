/*
 * Holds one group's trial balance: opening debit and credit, period debit and credit, and closing
 * debit and credit.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupTrialBalanceRow
    {
        public decimal ClosingCredit { get; set; }
        public decimal ClosingDebit { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public decimal OpeningCredit { get; set; }
        public decimal OpeningDebit { get; set; }
    }
}
