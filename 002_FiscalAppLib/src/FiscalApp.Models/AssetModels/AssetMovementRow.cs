/*
 * One category's movement for a period: opening cost, accumulated depreciation and book value,
 * additions, disposals at cost and at accumulated depreciation, depreciation for the period, and
 * the closing figures.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetMovementRow
    {
        public decimal Additions { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public decimal ClosingAccumDep { get; set; }
        public decimal ClosingBookValue { get; set; }
        public decimal ClosingCost { get; set; }
        public decimal DepreciationForPeriod { get; set; }
        public decimal DisposalsAccumDep { get; set; }
        public decimal DisposalsCost { get; set; }
        public decimal OpeningAccumDep { get; set; }
        public decimal OpeningBookValue { get; set; }
        public decimal OpeningCost { get; set; }
    }
}
