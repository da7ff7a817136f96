/*
 * Defaults for a group of assets: the asset, accumulated depreciation and expense accounts,
 * optional disposal gain and loss accounts, depreciation method, first-month rule, useful life,
 * residual percent and kind.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class AssetCategory
    {
        public int AccIdAccumDep { get; set; }
        public int AccIdAsset { get; set; }
        public int AccIdDepExpense { get; set; }
        /// <summary>
        /// Nullable, so a category may have no disposal gain or loss account.
        /// </summary>
        public int? AccIdDisposalGain { get; set; }
        public int? AccIdDisposalLoss { get; set; }
        public DepreciationMethod DepMethod { get; set; }
        public AssetFirstMonthRule FirstMonthRule { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public AssetKind Kind { get; set; }
        public string Name { get; set; }
        public bool OnePerUnit { get; set; }
        public string? RegionalName { get; set; }
        public decimal ResidualPercent { get; set; }
        public int UsefulLifeMonths { get; set; }
    }
}
