namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceSubmissionRow
    {

    }
}
