/*
 * One numbered count sheet line: item, unit, category and rack position, batch and expiry data, an
 * IsBatchItem flag and SystemQty.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class StockCountSheetLine
    {
        public string? BatchNumber { get; set; }
        public string? CategoryName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsBatchItem { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public int LineNo { get; set; }
        public string? ManBatchNumber { get; set; }
        public string? RackPosition { get; set; }
        public string? RegionalName { get; set; }
        /// <summary>
        /// SystemQty is a plain decimal, so it reads 0 when not filled.
        /// </summary>
        public decimal SystemQty { get; set; }
        public string? UnitCode { get; set; }
    }
}
