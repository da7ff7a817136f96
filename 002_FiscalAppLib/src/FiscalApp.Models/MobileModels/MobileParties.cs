/*
 * Summarises parties of one Kind: total, overdue amount, document count, aging buckets and the top
 * parties.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileParties
    {
        public List<MobileAgingBucket> Aging { get; set; }
        public int DocumentCount { get; set; }
        public string Kind { get; set; }
        public decimal Overdue { get; set; }
        public List<MobileNameAmount> TopParties { get; set; }
        public decimal Total { get; set; }
    }
}
