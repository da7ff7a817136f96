/*
 * One asset's row in a depreciation preview: the amount for the months from FromDate to ToDate and
 * the book value left afterwards, with the asset's code, name, branch and category.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetDepreciationPreviewRow
    {
        public decimal Amount { get; set; }
        public string AssetCode { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public decimal BookValueAfter { get; set; }
        public string? BranchName { get; set; }
        public string? CategoryName { get; set; }
        public DateTime FromDate { get; set; }
        public int Months { get; set; }
        public DateTime ToDate { get; set; }
    }
}
