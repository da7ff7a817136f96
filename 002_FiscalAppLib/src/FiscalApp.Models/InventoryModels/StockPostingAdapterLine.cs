using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class StockPostingAdapterLine
    {
        public List<BatchAllocation> BatchAllocations { get; set; }
        public int Id { get; set; }
        public int? ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public string SelectedItem { get; set; }
        public string SelectedUnit { get; set; }
        public int UnitId { get; set; }
    }
}
