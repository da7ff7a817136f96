/*
 * Three decimal totals for a source bill: its taxable amount, what it has allocated, and what
 * remains.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class LandedCostBillAssignment
    {
        public decimal AlreadyAllocatedFromThisSource { get; set; }
        public decimal RemainingUnallocated { get; set; }
        public decimal SourceBillTotalTaxableAmount { get; set; }
    }
}
