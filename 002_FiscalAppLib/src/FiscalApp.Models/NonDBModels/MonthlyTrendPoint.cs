/*
 * Holds one month's sales and purchase totals under a display label, as a point in a trend.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class MonthlyTrendPoint
    {
        public string MonthLabel { get; set; }
        public decimal Purchases { get; set; }
        public decimal Sales { get; set; }
    }
}
