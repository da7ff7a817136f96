namespace FiscalApp.Models.InventoryModels
{
    public class BOMExpandedLine
    {
        public int Depth { get; set; }
        // Qty is in the line's unit (Pack bases each), UnitCost per base unit
        public decimal LineCost => Qty * Pack * UnitCost;
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public string? RowItemCode { get; set; }
        public int RowItemId { get; set; }
        public string? RowItemName { get; set; }
        public string SourceLabel { get; set; }
        public string? UnitCode { get; set; }
        public decimal UnitCost { get; set; }
        public int UnitId { get; set; }
    }
}
