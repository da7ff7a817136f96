namespace FiscalApp.Models
{
    // TblClient.eInvoiceType / TblInvoiceMaster.EInvoiceType: 1 = B2B (standard), 2 = B2C (simplified).
    public enum eInvoiceType
    {
        B2B = 1,
        B2C = 2,
        Standard = B2B,
        Simplified = B2C,
    }
}
