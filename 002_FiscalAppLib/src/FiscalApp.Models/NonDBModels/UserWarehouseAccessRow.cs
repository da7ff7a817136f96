/*
 * Holds one warehouse a user may access, with its branch and a default flag.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class UserWarehouseAccessRow
    {
        public int BranchId { get; set; }
        public bool IsDefault { get; set; }
        public int WarehouseId { get; set; }
    }
}
