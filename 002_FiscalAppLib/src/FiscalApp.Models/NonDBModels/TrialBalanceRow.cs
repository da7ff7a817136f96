/*
 * Holds one account row of a trial balance, with opening, period and closing debit and credit
 * columns. ParentId, Level and IsGroup place the row in an account hierarchy of group and leaf
 * accounts.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class TrialBalanceRow
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal ClosingCr { get; set; }
        public decimal ClosingDr { get; set; }
        public bool IsGroup { get; set; }
        public int Level { get; set; }
        public decimal OpeningCr { get; set; }
        public decimal OpeningDr { get; set; }
        public int ParentId { get; set; }
        public decimal PeriodCr { get; set; }
        public decimal PeriodDr { get; set; }
    }
}
