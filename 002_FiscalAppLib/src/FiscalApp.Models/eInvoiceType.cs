namespace FiscalApp.Models
{
    public enum eInvoiceType
    {
        B2B = 1,
        B2C,
        Simplified,
        Standard,
    }
}
