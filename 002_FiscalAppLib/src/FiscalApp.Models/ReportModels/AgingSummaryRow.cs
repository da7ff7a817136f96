/*
 * Holds one party's outstanding balance split into a current amount and four numbered buckets,
 * with the total, the party's id, code and name, and how many documents make it up.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AgingSummaryRow
    {
        public decimal Bucket1 { get; set; }
        public decimal Bucket2 { get; set; }
        public decimal Bucket3 { get; set; }
        public decimal Bucket4 { get; set; }
        public decimal Current { get; set; }
        public int DocumentCount { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public decimal Total { get; set; }
    }
}
