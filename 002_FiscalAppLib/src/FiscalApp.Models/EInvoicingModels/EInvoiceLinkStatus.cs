namespace FiscalApp.Models.EInvoicingModels
{
    // TblCompanyEInvoiceLink.Status: 1 Pending, 2 Active, 3 Suspended.
    public enum EInvoiceLinkStatus
    {
        Approved = 2,
        Retired = 3,
    }
}
