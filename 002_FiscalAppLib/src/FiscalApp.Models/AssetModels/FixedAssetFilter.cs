/*
 * Filters the asset list by kind, with optional branch, category, custodian, status and search
 * text.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class FixedAssetFilter
    {
        public int? BranchId { get; set; }
        public int? CategoryId { get; set; }
        public int? CustodianId { get; set; }
        public AssetKind Kind { get; set; }
        public string? Search { get; set; }
        public AssetStatus? Status { get; set; }
    }
}
