/*
 * The vendor counterpart of CustomerStatementResult, with the same aging, credit, open items and
 * totals, keyed by vendor code and name.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class VendorStatementResult
    {
        public AgingBucket Aging { get; set; }
        public decimal AvailableCredit { get; set; }
        public List<StatementOpenItem> OpenItems { get; set; }
        public DateTime StatementDate { get; set; }
        public decimal TotalOutstanding { get; set; }
        public string VendorCode { get; set; }
        public string VendorName { get; set; }
    }
}
