/*
 * Holds one landed-cost allocation voucher linking a source expense bill id to a target bill id,
 * with the allocated amount and per-line results in Details. Details has no initializer, so it
 * stays null until assigned. FullVchNo is the only string declared nullable.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class LandedCostAllocation
    {
        public decimal AllocatedAmount { get; set; }
        public int BranchId { get; set; }
        public List<LandedCostAllocationDetail> Details { get; set; }
        public LandedCostDistributionMethod DistributionMethod { get; set; }
        public string? FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int SourceExpenseBillId { get; set; }
        public LandedCostAllocationStatus Status { get; set; }
        public int TargetBillId { get; set; }
        public int UserIdAdd { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
