/*
 * Holds one customer's statement as of StatementDate: open items, an aging bucket, total
 * outstanding and available credit. OpenItems has no initializer, so it stays null until set.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class CustomerStatementResult
    {
        public AgingBucket Aging { get; set; }
        public decimal AvailableCredit { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public List<StatementOpenItem> OpenItems { get; set; }
        public DateTime StatementDate { get; set; }
        public decimal TotalOutstanding { get; set; }
    }
}
