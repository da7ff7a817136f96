/*
 * One item's stock across warehouses: per-warehouse quantity and packing maps keyed by warehouse
 * id, beside total quantity and packing.
 */
namespace FiscalApp.Models.ReportModels
{
    public class WarehouseStockRow
    {
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        /// <summary>
        /// Not initialised, like QtyByWarehouse, so it is null until the producer assigns a
        /// dictionary.
        /// </summary>
        public Dictionary<int, decimal> PackingByWarehouse { get; set; }
        public decimal PackingQty { get; set; }
        public Dictionary<int, decimal> QtyByWarehouse { get; set; }
        public decimal TotalQty { get; set; }
    }
}
