/*
 * Sales credit note statuses whose values come from CreditNoteStatus, so the two enums convert by
 * cast.
 */
namespace FiscalApp.Models
{
    public enum SlsCreditNoteStatuses
    {
        Posted = (int)CreditNoteStatus.Posted,
        Settled = (int)CreditNoteStatus.PartiallyRefunded,
        Fulfilled = (int)CreditNoteStatus.FullyRefunded,
    }
}
