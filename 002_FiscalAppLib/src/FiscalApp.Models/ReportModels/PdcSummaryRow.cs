/*
 * Per-party PDC tally: counts and amounts for bounced, cancelled, cleared and pending entries,
 * plus totals. TotalCount and TotalAmount are stored values and are not summed from the status
 * columns here.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PdcSummaryRow
    {
        public decimal BouncedAmount { get; set; }
        public int BouncedCount { get; set; }
        public decimal CancelledAmount { get; set; }
        public int CancelledCount { get; set; }
        public decimal ClearedAmount { get; set; }
        public int ClearedCount { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public decimal PendingAmount { get; set; }
        public int PendingCount { get; set; }
        public decimal TotalAmount { get; set; }
        public int TotalCount { get; set; }
    }
}
