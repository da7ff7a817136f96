/*
 * Combines one packing's quantities and unit costs with its material and stock row lists, and both
 * lists are null until assigned.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingDetailView
    {
        public int ItemId { get; set; }
        public List<PackingMaterialRow> Materials { get; set; }
        public int PackageBOMId { get; set; }
        public decimal PackagingCost { get; set; }
        public decimal PackedQty { get; set; }
        public decimal PackedUnitCost { get; set; }
        public decimal PackedValue { get; set; }
        public decimal ProductionUnitCost { get; set; }
        public List<PackingStockRow> StockRows { get; set; }
    }
}
