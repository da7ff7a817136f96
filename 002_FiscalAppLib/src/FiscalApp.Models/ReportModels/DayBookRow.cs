/*
 * Holds one day-book entry, where documents of mixed kinds are listed together: a kind code with
 * its label, document number and date, branch, party, amount, tax, total and the referenced
 * transaction.
 */
namespace FiscalApp.Models.ReportModels
{
    public class DayBookRow
    {
        public decimal Amount { get; set; }
        public string? BranchName { get; set; }
        public string? Detail { get; set; }
        public string? DocumentNo { get; set; }
        public string Kind { get; set; }
        public string KindLabel { get; set; }
        public string? PartyName { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
