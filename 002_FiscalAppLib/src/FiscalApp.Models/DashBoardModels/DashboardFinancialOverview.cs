/*
 * Headline figures for the dashboard: cash and bank balance, total receivable and payable, and
 * sales and purchases for this month and last month.
 */
namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardFinancialOverview
    {
        public decimal CashAndBankBalance { get; set; }
        public decimal LastMonthPurchases { get; set; }
        public decimal LastMonthSales { get; set; }
        public decimal ThisMonthPurchases { get; set; }
        public decimal ThisMonthSales { get; set; }
        public decimal TotalPayable { get; set; }
        public decimal TotalReceivable { get; set; }
    }
}
