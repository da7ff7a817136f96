/*
 * One party's balance line. The document balance, available credits and net balance are separate
 * figures that are set independently.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyBalanceRow
    {
        public decimal AvailableCredits { get; set; }
        public decimal DocumentBalance { get; set; }
        public decimal NetBalance { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
    }
}
