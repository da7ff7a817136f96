/*
 * Describes a warehouse in one branch with its code, name, address and active flag, and flags for
 * being virtual and for allowing unpacked stock.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Warehouse
    {
        public int BranchId { get; set; }
        public string Code { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string LocationAddress { get; set; }
        public bool IsVirtual { get; set; }
        public bool AllowUnpackedStock { get; set; }
    }
}
