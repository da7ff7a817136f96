/*
 * A warehouse in a branch, carrying active, allowed and default flags for one user's access.
 */
namespace FiscalApp.Models.UserModels
{
    public class AllowedWarehouseAccess
    {
        public int BranchId { get; set; }
        public string Code { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsAllowed { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; }
    }
}
