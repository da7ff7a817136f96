namespace FiscalApp.Models
{
    public enum SlsCreditNoteStatuses
    {
        Fulfilled = 1,
        Posted,
        Settled,
    }
}
