/*
 * Describes one material line for an assembly request: item and unit identity, RequiredQty,
 * ProductionWarehouseQty and on-hand quantities keyed by int.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class AssemblyRequestMaterialRow
    {
        public string ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null.
        /// </summary>
        public Dictionary<int, decimal> OnHandByWarehouse { get; set; } = new();
        public decimal ProductionWarehouseQty { get; set; }
        public decimal RequiredQty { get; set; }
        public string UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
