/*
 * Sets an item's stock value beside its GL account balance.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StockGlRow
    {
        public string AccountName { get; set; }
        public string? AccountNumber { get; set; }
        public string? BranchName { get; set; }
        /// <summary>
        /// Computed on each read as stock value minus GL balance; 1200 against 1150 gives 50, and a
        /// negative result means the GL balance is higher.
        /// </summary>
        public decimal Difference => StockValue - GlBalance;
        public decimal GlBalance { get; set; }
        public bool IsUnlinked { get; set; }
        public string? ItemCode { get; set; }
        public int? ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal StockValue { get; set; }
    }
}
