/*
 * Holds one labelled point of a trend series: net sales and gross profit, with the comparison
 * values and an optional comparison label.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisTrendPoint
    {
        public decimal CompareGrossProfit { get; set; }
        public string? CompareLabel { get; set; }
        public decimal CompareNetSales { get; set; }
        public decimal GrossProfit { get; set; }
        public string Label { get; set; }
        public decimal NetSales { get; set; }
    }
}
