/*
 * Holds one item quantity awaiting packing, by warehouse and batch, with unit cost and value,
 * produced and expiry dates, and how many days it has waited.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AwaitingPackingRow
    {
        public string? BaseUnitCode { get; set; }
        public string? BatchNumber { get; set; }
        public int? DaysWaiting { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public DateTime? ProducedDate { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Value { get; set; }
        public string? WarehouseName { get; set; }
    }
}
