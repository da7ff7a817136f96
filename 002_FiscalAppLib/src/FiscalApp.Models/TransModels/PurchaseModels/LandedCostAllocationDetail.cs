/*
 * Records how one target-bill line received a share of an allocation: the amount, its split into
 * asset and cost-of-goods figures, and the quantities remaining and consumed at allocation time.
 * ItemId and BatchNumber may be null.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class LandedCostAllocationDetail
    {
        public decimal AllocatedAmount { get; set; }
        public int AllocationId { get; set; }
        public decimal AmountToAsset { get; set; }
        public decimal AmountToCogs { get; set; }
        public string? BatchNumber { get; set; }
        public decimal ConsumedQtyAtAllocationTime { get; set; }
        public decimal CostPerUnit { get; set; }
        public int? ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal RemainingQtyAtAllocationTime { get; set; }
        public int TargetBillDetailId { get; set; }
        public decimal TotalQtyReceived { get; set; }
    }
}
