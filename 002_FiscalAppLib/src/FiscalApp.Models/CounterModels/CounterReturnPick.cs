/*
 * Picks a quantity to return from one invoice line by InvoiceDetailId.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterReturnPick
    {
        public int InvoiceDetailId { get; set; }
        public decimal Qty { get; set; }
    }
}
