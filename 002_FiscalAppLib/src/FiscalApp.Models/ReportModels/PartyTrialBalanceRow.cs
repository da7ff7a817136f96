/*
 * Trial balance line for one party. Opening, period and closing amounts are each kept as a
 * separate debit and credit column rather than one signed value.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyTrialBalanceRow
    {
        public decimal ClosingCredit { get; set; }
        public decimal ClosingDebit { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public decimal OpeningCredit { get; set; }
        public decimal OpeningDebit { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
    }
}
