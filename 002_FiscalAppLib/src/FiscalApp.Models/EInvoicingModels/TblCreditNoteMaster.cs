/*
 * Nests a document status whose Open value takes the integer of CreditNoteStatus.Posted.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class TblCreditNoteMaster
    {
        public enum DocumentStatus
        {
            Open = (int)CreditNoteStatus.Posted,
        }
    }
}
