/*
 * Filters asset reports by kind, with optional category and status, an as-of date and a from and
 * to date range.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class AssetReportFilter
    {
        public DateTime AsOfDate { get; set; }
        public int? CategoryId { get; set; }
        public DateTime FromDate { get; set; }
        public AssetKind Kind { get; set; }
        public AssetStatus? Status { get; set; }
        public DateTime ToDate { get; set; }
    }
}
