namespace FiscalApp.Models.ReportModels
{
    public class TargetAchievementRow
    {
        public decimal FullMonthsNetSalesTarget { get; set; }
        public int GrossProfit { get; set; }
        public decimal GrossProfitAchievedPercent { get; set; }
        public int GrossProfitTarget { get; set; }
        public string Name { get; set; }
        public int NetSales { get; set; }
        public decimal NetSalesAchievedPercent { get; set; }
        public decimal NetSalesTarget { get; set; }
        public int RefId { get; set; }
    }
}
