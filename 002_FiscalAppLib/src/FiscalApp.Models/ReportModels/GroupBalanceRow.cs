/*
 * Holds one group's receivable, payable and net balance, with counts of the customers and vendors
 * in it.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupBalanceRow
    {
        public int CustomerCount { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public decimal Net { get; set; }
        public decimal Payable { get; set; }
        public decimal Receivable { get; set; }
        public int VendorCount { get; set; }
    }
}
