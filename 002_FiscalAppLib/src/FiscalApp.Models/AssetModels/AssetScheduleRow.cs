/*
 * One asset's row in a depreciation schedule: an amount per month, their total, and the book value
 * at the end.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetScheduleRow
    {
        public string AssetCode { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public decimal BookValueAtEnd { get; set; }
        public string? CategoryName { get; set; }
        public List<decimal> Months { get; set; }
        public decimal Total { get; set; }
    }
}
