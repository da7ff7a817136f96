/*
 * Wraps ledger lines between an OpeningBalance and a ClosingBalance. Lines starts null.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AccountLedgerResult
    {
        public decimal ClosingBalance { get; set; }
        public List<AccountLedgerLine> Lines { get; set; }
        public decimal OpeningBalance { get; set; }
    }
}
