/*
 * Has one member, NormalOperation, which carries the integer value of InvoiceStatus.Open.
 */
namespace FiscalApp.Models
{
    public enum OperationStatus
    {
        NormalOperation = (int)InvoiceStatus.Open,
    }
}
