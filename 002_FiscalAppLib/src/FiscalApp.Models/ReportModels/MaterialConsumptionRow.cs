/*
 * Holds one material's use over production runs: standard and actual quantities, variance quantity
 * and optional variance percent, cost, run count, category and base unit.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MaterialConsumptionRow
    {
        public decimal ActualQty { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public decimal Cost { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public int Runs { get; set; }
        public decimal StandardQty { get; set; }
        public decimal? VariancePercent { get; set; }
        public decimal VarianceQty { get; set; }
    }
}
