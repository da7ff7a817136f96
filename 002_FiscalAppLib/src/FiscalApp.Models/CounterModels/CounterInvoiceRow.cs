namespace FiscalApp.Models.CounterModels
{
    public class CounterInvoiceRow
    {

    }
}
