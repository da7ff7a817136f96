/*
 * Per-item production totals with category and base unit: number of runs, output quantity,
 * material cost, average unit cost and the last production date, which is nullable.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProductionSummaryRow
    {
        public decimal AverageUnitCost { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public DateTime? LastProduced { get; set; }
        public decimal MaterialCost { get; set; }
        public decimal OutputQty { get; set; }
        public int Runs { get; set; }
    }
}
