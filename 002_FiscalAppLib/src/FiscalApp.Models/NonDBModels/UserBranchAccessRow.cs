/*
 * Holds one branch a user may access, whether it is the default, and an AllWarehouses flag.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class UserBranchAccessRow
    {
        public bool AllWarehouses { get; set; }
        public int BranchId { get; set; }
        public bool IsDefault { get; set; }
    }
}
