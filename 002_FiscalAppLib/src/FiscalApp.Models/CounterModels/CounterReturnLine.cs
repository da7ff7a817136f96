/*
 * One invoice line offered for return at a counter, keyed by InvoiceDetailId, with item id, code
 * and name, unit, line number, tax-inclusive amount, sold Qty and ReturnedQty.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterReturnLine
    {
        public int InvoiceDetailId { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal LineAmountWithTax { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public decimal ReturnedQty { get; set; }
        public string? UnitCode { get; set; }
    }
}
