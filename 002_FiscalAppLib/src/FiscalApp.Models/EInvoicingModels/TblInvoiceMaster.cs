/*
 * Nests a document status whose Open value takes the integer of InvoiceStatus.Open.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class TblInvoiceMaster
    {
        public enum DocumentStatus
        {
            Open = (int)InvoiceStatus.Open,
        }
    }
}
