/*
 * One target-achievement line for the entity named by RefId and Name, setting net sales and gross
 * profit beside their targets.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TargetAchievementRow
    {
        public decimal FullMonthsNetSalesTarget { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Nullable, like NetSalesAchievedPercent, so a row can leave its percentage unset.
        /// </summary>
        public decimal? GrossProfitAchievedPercent { get; set; }
        public decimal GrossProfitTarget { get; set; }
        public string Name { get; set; }
        public decimal NetSales { get; set; }
        public decimal? NetSalesAchievedPercent { get; set; }
        public decimal NetSalesTarget { get; set; }
        public int RefId { get; set; }
    }
}
