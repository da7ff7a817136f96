/*
 * Holds options for inventory reports: as-of date or date range, optional item, category,
 * subcategory, type and vendor, an expiry window in days, a reorder status, and flags to include
 * zero, inactive or packing stock or to show only differences.
 */
namespace FiscalApp.Models.ReportModels
{
    public class InventoryReportFilter
    {
        public DateTime AsOfDate { get; set; }
        public int? CategoryId { get; set; }
        public int ExpiryWithinDays { get; set; }
        public DateTime FromDate { get; set; }
        public bool IncludeInactive { get; set; }
        public bool IncludePacking { get; set; }
        public bool IncludeZero { get; set; }
        public int? ItemId { get; set; }
        public int? ItemTypeId { get; set; }
        public bool OnlyDifferences { get; set; }
        public ReorderStatusFilter ReorderStatus { get; set; }
        public int? SubCategoryId { get; set; }
        public DateTime ToDate { get; set; }
        public int? VendorId { get; set; }
    }
}
