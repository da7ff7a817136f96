namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceUsageRow
    {

    }
}
