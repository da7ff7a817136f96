/*
 * Holds a printable bill for one table order, split into checks, with header details such as
 * company, branch, table, waiter, guests and print time. Its amounts are sums over Checks, so they
 * are read-only and follow the checks the list holds.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosBill
    {
        public string BranchName { get; set; }
        public List<PosBillCheck> Checks { get; set; } = new();
        public string CompanyName { get; set; }
        public string CompanyNameRegional { get; set; }
        public int Guests { get; set; }
        public int OrderNo { get; set; }
        public DateTime PrintedAt { get; set; }
        // the bill's figures are those of its checks still to pay
        public decimal RoundOffAmount => Checks.Sum(c => c.RoundOffAmount);
        public string TableName { get; set; }
        public decimal TaxAmount => Checks.Sum(c => c.TaxAmount);
        public decimal TaxableAmount => Checks.Sum(c => c.TaxableAmount);
        /// <summary>
        /// Adds up each check's TotalAmount, so checks of 40.50 and 59.50 give 100. An empty Checks
        /// list gives 0 for this and the other sums.
        /// </summary>
        public decimal TotalAmount => Checks.Sum(c => c.TotalAmount);
        public string WaiterName { get; set; }
    }
}
