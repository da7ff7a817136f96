/*
 * One row of packaging consumption: an item with its code, name and unit, the consumed quantity
 * and a packing count.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PackagingConsumptionRow
    {
        public decimal ConsumedQty { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public int Packings { get; set; }
        public string? UnitCode { get; set; }
    }
}
