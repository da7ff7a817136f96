/*
 * Profit components for one period.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProfitFigures
    {
        public decimal CostOfSales { get; set; }
        public decimal Income { get; set; }
        /// <summary>
        /// Derived on each read as income plus other income, minus the three cost lines; for
        /// example 1000 + 50 − 600 − 200 − 30 = 220.
        /// </summary>
        public decimal NetProfit => Income + OtherIncome - CostOfSales - OperatingExpenses - OtherExpenses;
        public decimal OperatingExpenses { get; set; }
        public decimal OtherExpenses { get; set; }
        public decimal OtherIncome { get; set; }
    }
}
