/*
 * One document listed on the dashboard: id, voucher number, date, party name and code, branch,
 * currency code, cash flag, and both Amount and BaseAmount.
 */
namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardDocumentRow
    {
        public decimal Amount { get; set; }
        public decimal BaseAmount { get; set; }
        public string? BranchName { get; set; }
        public string? CurrencyCode { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public bool IsCash { get; set; }
        public string? PartyCode { get; set; }
        public string PartyName { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
