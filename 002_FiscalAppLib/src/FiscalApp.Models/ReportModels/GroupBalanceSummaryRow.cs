/*
 * Holds one group's opening balance, the amounts charged and settled in the period, and its
 * closing balance.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupBalanceSummaryRow
    {
        public decimal Charged { get; set; }
        public decimal ClosingBalance { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal Settled { get; set; }
    }
}
