/*
 * Holds one opening-balance document of a party in a group: voucher number, date and branch, the
 * original amount with its currency code and exchange rate, the amount, paid and balance, status
 * text and note.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupOpeningBalanceRow
    {
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string BranchName { get; set; }
        public string? CurrencyCode { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string? Note { get; set; }
        public int OpeningBalanceId { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal Paid { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public string PartyType { get; set; }
        public string StatusText { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
