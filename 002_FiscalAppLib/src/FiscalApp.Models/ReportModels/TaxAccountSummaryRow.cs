/*
 * One tax account summary row: a ledger account tagged with a Role string, with its opening
 * balance, period debits and credits, and closing balance.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxAccountSummaryRow
    {
        public string AccName { get; set; }
        public string? AccNumber { get; set; }
        public int AccountId { get; set; }
        public decimal ClosingBalance { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public decimal OpeningBalance { get; set; }
        public string Role { get; set; }
    }
}
