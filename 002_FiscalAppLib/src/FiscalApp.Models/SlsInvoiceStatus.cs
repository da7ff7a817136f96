/*
 * Sales invoice statuses taking their values from InvoiceStatus; Paid equals FullySettled.
 */
namespace FiscalApp.Models
{
    public enum SlsInvoiceStatus
    {
        Posted = (int)InvoiceStatus.Posted,
        Paid = (int)InvoiceStatus.FullySettled,
    }
}
