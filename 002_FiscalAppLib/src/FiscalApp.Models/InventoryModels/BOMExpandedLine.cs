namespace FiscalApp.Models.InventoryModels
{
    public class BOMExpandedLine
    {
        public int Depth { get; set; }
        public decimal LineCost { get; set; }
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
