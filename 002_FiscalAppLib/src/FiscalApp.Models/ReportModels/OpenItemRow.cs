/*
 * Holds one open document of a party: type and id, voucher number and date, reference number,
 * branch, due date and days overdue with bucket number and label, amount, remaining balance and
 * exchange rate, and the party's id, code and name.
 */
namespace FiscalApp.Models.ReportModels
{
    public class OpenItemRow
    {
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string BranchName { get; set; }
        public int Bucket { get; set; }
        public string BucketLabel { get; set; }
        public int DaysOverdue { get; set; }
        public int DocId { get; set; }
        public string DocType { get; set; }
        public DateTime DueDate { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public string? RefNumber { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
