/*
 * Holds one account's opening balance, period debit and credit, and closing balance, with its
 * number, name and type name.
 */
namespace FiscalApp.Models.ReportModels
{
    public class LedgerSummaryRow
    {
        public int AccId { get; set; }
        public string? AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal Closing { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public decimal Opening { get; set; }
        public string TypeName { get; set; }
    }
}
