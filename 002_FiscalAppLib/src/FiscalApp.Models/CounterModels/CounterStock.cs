/*
 * An item's stock quantity, keyed by ItemId.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterStock
    {
        public int ItemId { get; set; }
        public decimal Qty { get; set; }
    }
}
