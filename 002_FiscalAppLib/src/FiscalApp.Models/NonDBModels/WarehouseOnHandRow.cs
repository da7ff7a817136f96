/*
 * Holds the quantity on hand in one warehouse, by warehouse id and name.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class WarehouseOnHandRow
    {
        public decimal OnHandQty { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
    }
}
