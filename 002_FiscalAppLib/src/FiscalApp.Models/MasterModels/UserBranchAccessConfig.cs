/*
 * Holds one user's branch and warehouse access grant lists, plus a HasAllBranchAccess flag beside
 * them.
 */
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.MasterModels
{
    public class UserBranchAccessConfig
    {
        public List<UserBranchAccessRow> BranchGrants { get; set; }
        public bool HasAllBranchAccess { get; set; }
        public int UserId { get; set; }
        public List<UserWarehouseAccessRow> WarehouseGrants { get; set; }
    }
}
