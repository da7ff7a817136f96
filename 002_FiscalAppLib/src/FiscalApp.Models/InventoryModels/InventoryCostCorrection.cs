/*
 * One correction line: a document reference and date, item and branch names, an optional counter
 * account, and PostedAmount next to ExpectedAmount.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryCostCorrection
    {
        public string? BranchName { get; set; }
        public string? CounterAccount { get; set; }
        public string DocumentNo { get; set; }
        public decimal ExpectedAmount { get; set; }
        public string ItemName { get; set; }
        public decimal PostedAmount { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
