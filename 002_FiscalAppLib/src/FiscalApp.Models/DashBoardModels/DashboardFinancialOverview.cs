namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardFinancialOverview
    {
        public decimal CashAndBankBalance { get; set; }
        public decimal LastMonthPurchases { get; set; }
        public string LastMonthSales { get; set; }
        public decimal ThisMonthPurchases { get; set; }
        public string ThisMonthSales { get; set; }
        public decimal TotalPayable { get; set; }
        public decimal TotalReceivable { get; set; }
    }
}
