/*
 * Holds one group's values per month and per comparison month, their totals, monthly average and
 * share, plus an optional code, unit code and sub-text.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonthlyTrendRow
    {
        public decimal AveragePerMonth { get; set; }
        public List<decimal> CompareMonths { get; set; }
        public decimal CompareTotal { get; set; }
        public string? GroupCode { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public List<decimal> Months { get; set; }
        public decimal SharePercent { get; set; }
        public string? SubText { get; set; }
        public decimal Total { get; set; }
        public string? UnitCode { get; set; }
    }
}
