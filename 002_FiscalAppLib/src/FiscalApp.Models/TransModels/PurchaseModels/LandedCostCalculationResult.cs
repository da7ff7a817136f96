/*
 * Pairs computed detail lines with their allocated total; Details starts null.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class LandedCostCalculationResult
    {
        public List<LandedCostAllocationDetail> Details { get; set; }
        public decimal TotalAllocated { get; set; }
    }
}
