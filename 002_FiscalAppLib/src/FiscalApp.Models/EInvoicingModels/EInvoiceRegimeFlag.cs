namespace FiscalApp.Models.EInvoicingModels
{
    public enum EInvoiceRegimeFlag
    {
        Uae = 1,
    }
}
