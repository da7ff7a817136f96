/*
 * Holds optional filters for master lists: branch, item, category, subcategory, item type, client
 * group, price list, account master type, BOM type and active state, each nullable.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MasterReportFilter
    {
        public int? AccountMasterType { get; set; }
        public int? BOMType { get; set; }
        public int? BranchId { get; set; }
        public int? CategoryId { get; set; }
        public int? ClientGroupId { get; set; }
        public bool? IsActive { get; set; }
        public int? ItemId { get; set; }
        public int? ItemTypeId { get; set; }
        public int? PriceListId { get; set; }
        public int? SubCategoryId { get; set; }
    }
}
