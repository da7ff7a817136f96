/*
 * Holds one expense account's amount for a period, with its share, its percentage of income, and
 * an optional comparison amount and growth percentage.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ExpenseAccountRow
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal? CompareAmount { get; set; }
        public decimal? GrowthPercent { get; set; }
        public decimal PercentOfIncome { get; set; }
        public decimal SharePercent { get; set; }
        public string TypeName { get; set; }
    }
}
