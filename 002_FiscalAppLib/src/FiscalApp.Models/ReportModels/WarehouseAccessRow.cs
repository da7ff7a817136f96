/*
 * One user-to-warehouse access entry: the user, the warehouse with its branch and active flag,
 * whether it is the user's default, and an AccessVia string.
 */
namespace FiscalApp.Models.ReportModels
{
    public class WarehouseAccessRow
    {
        public string AccessVia { get; set; }
        public string? BranchName { get; set; }
        public bool IsDefault { get; set; }
        public string? UserEmail { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public bool WarehouseActive { get; set; }
        public string? WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
    }
}
