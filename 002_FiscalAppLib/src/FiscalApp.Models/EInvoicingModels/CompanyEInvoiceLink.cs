namespace FiscalApp.Models.EInvoicingModels
{
    public class CompanyEInvoiceLink
    {

    }
}
