/*
 * Requests one customer receipt split into Allocations, which starts as an empty list; VanId may
 * be null.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class VanReceiptRequest
    {
        public List<VanReceiptAllocation> Allocations { get; set; } = new();
        public int BranchId { get; set; }
        public int CustomerId { get; set; }
        public int PayModeId { get; set; }
        public int UserId { get; set; }
        public int? VanId { get; set; }
    }
}
