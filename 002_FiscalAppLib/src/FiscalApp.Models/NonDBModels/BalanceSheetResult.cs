/*
 * Holds a balance sheet as of one date: asset, liability and equity lines that reuse
 * IncomeStatementLine, their totals and retained earnings.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class BalanceSheetResult
    {
        public DateTime AsOfDate { get; set; }
        public List<IncomeStatementLine> Assets { get; set; }
        public List<IncomeStatementLine> Equity { get; set; }
        public List<IncomeStatementLine> Liabilities { get; set; }
        public decimal RetainedEarnings { get; set; }
        public decimal TotalAssets { get; set; }
        public decimal TotalEquity { get; set; }
        public decimal TotalLiabilities { get; set; }
    }
}
