/*
 * A branch with one user's allowed and default flags and its warehouses, whose list starts null.
 */
namespace FiscalApp.Models.UserModels
{
    public class AllowedBranchAccess
    {
        public string BranchCode { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public bool IsAllowed { get; set; }
        public bool IsDefault { get; set; }
        public List<AllowedWarehouseAccess> Warehouses { get; set; }
    }
}
