/*
 * One warehouse in a warehouse list: identity and branch, active and virtual flags, optional van
 * and address, counts of stocked items and users, and stock value.
 */
namespace FiscalApp.Models.ReportModels
{
    public class WarehouseListRow
    {
        public string? BranchName { get; set; }
        public string? Code { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsVirtual { get; set; }
        public int ItemsInStock { get; set; }
        public string? LocationAddress { get; set; }
        public string Name { get; set; }
        public decimal StockValue { get; set; }
        public int UserCount { get; set; }
        public string? VanName { get; set; }
    }
}
