/*
 * Holds an income statement for FromDate to ToDate: revenue and expense lines, their totals, and
 * NetIncome. All of these are plain setters, so nothing here derives NetIncome from the totals.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class IncomeStatementResult
    {
        public List<IncomeStatementLine> ExpenseLines { get; set; }
        public DateTime FromDate { get; set; }
        public decimal NetIncome { get; set; }
        public List<IncomeStatementLine> RevenueLines { get; set; }
        public DateTime ToDate { get; set; }
        public decimal TotalExpense { get; set; }
        public decimal TotalRevenue { get; set; }
    }
}
