/*
 * Per-party summary for a period: opening balance, amounts charged and settled, and closing
 * balance. No property derives the closing figure from the others.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyBalanceSummaryRow
    {
        public decimal Charged { get; set; }
        public decimal ClosingBalance { get; set; }
        public decimal OpeningBalance { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public decimal Settled { get; set; }
    }
}
