/*
 * Its single member takes its number from InvoiceStatus.Open, keeping the two equal.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesInvoiceStatus
    {
        Open = (int)InvoiceStatus.Open,
    }
}
