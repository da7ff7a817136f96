namespace FiscalApp.Models.EInvoicingModels
{
    public enum EInvoiceLinkStatus
    {
        Approved = 1,
        Retired,
    }
}
