/*
 * Holds one stock cost layer of an item: warehouse and batch, costing method, quantity, unit cost
 * and value, received date, age in days and source.
 */
namespace FiscalApp.Models.ReportModels
{
    public class CostLayerRow
    {
        public int? AgeDays { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? BatchNumber { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string Method { get; set; }
        public decimal Qty { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string? Source { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Value { get; set; }
        public string? WarehouseName { get; set; }
    }
}
