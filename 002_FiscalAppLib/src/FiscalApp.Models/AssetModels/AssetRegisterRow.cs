/*
 * One line of the asset register: code, name, category, branch, location and custodian, in-service
 * date and useful life, with cost, accumulated depreciation, book value and status as display
 * text.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetRegisterRow
    {
        public decimal AccumulatedDepreciation { get; set; }
        public string AssetCode { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public decimal BookValue { get; set; }
        public string? BranchName { get; set; }
        public string? CategoryName { get; set; }
        public decimal Cost { get; set; }
        public string? CustodianName { get; set; }
        public DateTime InServiceDate { get; set; }
        public string? Location { get; set; }
        public string StatusText { get; set; }
        public int UsefulLifeMonths { get; set; }
    }
}
