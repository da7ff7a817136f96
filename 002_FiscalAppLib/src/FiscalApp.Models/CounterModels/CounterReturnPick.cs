namespace FiscalApp.Models.CounterModels
{
    public class CounterReturnPick
    {
        public int InvoiceDetailId { get; set; }
        public int Qty { get; set; }
    }
}
