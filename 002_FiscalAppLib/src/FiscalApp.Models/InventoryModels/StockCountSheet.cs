/*
 * A printable count sheet: its CountNo and lines, the StockCountSheetRequest options, branch,
 * warehouse and category labels, and who printed it and when.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class StockCountSheet
    {
        public string? BranchName { get; set; }
        public string? CategoryFilter { get; set; }
        public string CountNo { get; set; }
        public List<StockCountSheetLine> Lines { get; set; }
        public StockCountSheetRequest Options { get; set; }
        public DateTime PrintedAt { get; set; }
        public string? PrintedBy { get; set; }
        public string? WarehouseName { get; set; }
    }
}
