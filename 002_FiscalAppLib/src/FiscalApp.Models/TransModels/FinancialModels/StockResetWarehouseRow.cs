/*
 * Per-warehouse figures for a reset preview: item and line counts, negative lines, and stock
 * value.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetWarehouseRow
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BranchName { get; set; }
        public int Items { get; set; }
        public int Lines { get; set; }
        public int NegativeLines { get; set; }
        public decimal Value { get; set; }
    }
}
