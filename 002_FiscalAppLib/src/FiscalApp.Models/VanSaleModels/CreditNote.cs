/*
 * Van status names whose numbers are taken from CreditNoteStatus Draft and Void.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class CreditNote
    {
        public enum VanStatus
        {
            Draft = (int)CreditNoteStatus.Draft,
            VanVoid = (int)CreditNoteStatus.Void,
        }
    }
}
