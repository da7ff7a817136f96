/*
 * Options for a count sheet: warehouse, an optional list of category ids, zero-stock and
 * system-quantity flags, sort order, user and a UTC offset in minutes.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class StockCountSheetRequest
    {
        public List<int>? CategoryIds { get; set; }
        public bool IncludeZeroStock { get; set; }
        public bool ShowSystemQty { get; set; }
        public StockCountSheetSort SortBy { get; set; }
        public int UserId { get; set; }
        public double UtcOffsetMinutes { get; set; }
        public int WarehouseId { get; set; }
    }
}
