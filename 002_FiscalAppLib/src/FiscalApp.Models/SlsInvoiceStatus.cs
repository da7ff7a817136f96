namespace FiscalApp.Models
{
    public enum SlsInvoiceStatus
    {
        Paid = 1,
        Posted,
    }
}
