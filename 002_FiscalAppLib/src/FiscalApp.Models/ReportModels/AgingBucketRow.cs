/*
 * Holds one aging bucket's amount, document count and label, plus an optional comparison amount.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AgingBucketRow
    {
        public decimal Amount { get; set; }
        public int Bucket { get; set; }
        public decimal? CompareAmount { get; set; }
        public int Documents { get; set; }
        public string Label { get; set; }
    }
}
