/*
 * Holds one line of a party's outstanding statement: the document's type, id, voucher number,
 * reference number, date, due date and branch; its amount, paid, credit applied, write-off and
 * balance; age in days, days overdue and bucket with label; and a status text. Each row also
 * carries the party's id, code, name, type, group and contact details, and flags credit lines with
 * their source type.
 */
namespace FiscalApp.Models.ReportModels
{
    public class OutstandingStatementRow
    {
        public int AgeDays { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string BranchName { get; set; }
        public int Bucket { get; set; }
        public string BucketLabel { get; set; }
        public decimal CreditApplied { get; set; }
        public int CreditSourceType { get; set; }
        public int DaysOverdue { get; set; }
        public int DocId { get; set; }
        public string DocType { get; set; }
        public DateTime? DueDate { get; set; }
        public string FullVchNo { get; set; }
        public int GroupId { get; set; }
        public string? GroupName { get; set; }
        public bool IsCredit { get; set; }
        public decimal Paid { get; set; }
        public string? PartyAddress { get; set; }
        public string PartyCode { get; set; }
        public string? PartyContact { get; set; }
        public string? PartyEmail { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public string? PartyPhone { get; set; }
        public string? PartyRegionalName { get; set; }
        public string PartyType { get; set; }
        public string? PartyVatRegNo { get; set; }
        public string? RefNumber { get; set; }
        public string StatusText { get; set; }
        public DateTime VchDateTime { get; set; }
        public decimal WriteOff { get; set; }
    }
}
