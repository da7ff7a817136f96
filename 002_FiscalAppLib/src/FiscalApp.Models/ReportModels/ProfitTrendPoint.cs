/*
 * One labelled trend point with income, expenses, net profit and the comparison period's net
 * profit.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProfitTrendPoint
    {
        public decimal CompareNetProfit { get; set; }
        public decimal Expenses { get; set; }
        public decimal Income { get; set; }
        public string Label { get; set; }
        public decimal NetProfit { get; set; }
    }
}
