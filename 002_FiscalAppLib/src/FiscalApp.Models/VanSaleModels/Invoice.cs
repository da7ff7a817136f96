/*
 * Maps van-sale invoice states onto InvoiceStatus numbers, where Closed takes FullySettled's
 * value.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class Invoice
    {
        public enum InvoiceStatusEnum
        {
            Open = (int)InvoiceStatus.Open,
            Closed = (int)InvoiceStatus.FullySettled,
        }
    }
}
