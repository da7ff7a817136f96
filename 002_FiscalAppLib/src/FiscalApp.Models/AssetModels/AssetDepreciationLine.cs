/*
 * One period of an asset's depreciation schedule, with its amount, running accumulated total and
 * book value.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetDepreciationLine
    {
        public decimal Accumulated { get; set; }
        public decimal Amount { get; set; }
        public int AssetId { get; set; }
        public decimal BookValue { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// A line counts as posted once it has a RunId; a null RunId means it is not posted.
        /// </summary>
        public bool IsPosted => RunId != null;
        public int LineNo { get; set; }
        public DateTime PeriodEnd { get; set; }
        public DateTime PeriodStart { get; set; }
        public int? RunId { get; set; }
    }
}
