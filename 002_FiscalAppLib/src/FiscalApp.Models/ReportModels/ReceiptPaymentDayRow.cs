/*
 * Total for one date, with amounts keyed by string in ByMode, which starts as null.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceiptPaymentDayRow
    {
        public Dictionary<string, decimal> ByMode { get; set; }
        public DateTime Date { get; set; }
        public decimal Total { get; set; }
    }
}
