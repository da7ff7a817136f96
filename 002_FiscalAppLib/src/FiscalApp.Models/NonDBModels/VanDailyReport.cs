/*
 * Summarises one van's day against its VanDaySession. It holds counts and totals for sales,
 * returns and collected payments, sales split into cash and credit, and total tax.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class VanDailyReport
    {
        public decimal CashSales { get; set; }
        public decimal CreditSales { get; set; }
        public int PaymentsCount { get; set; }
        public int ReturnsCount { get; set; }
        public int SalesCount { get; set; }
        public VanSaleModels.VanDaySession Session { get; set; }
        public decimal TotalPaymentsCollected { get; set; }
        public decimal TotalReturns { get; set; }
        /// <summary>
        /// Set separately from CashSales and CreditSales; this class does not derive one from the
        /// others.
        /// </summary>
        public decimal TotalSales { get; set; }
        public decimal TotalTax { get; set; }
        public string VanCode { get; set; }
        public string VanName { get; set; }
    }
}
