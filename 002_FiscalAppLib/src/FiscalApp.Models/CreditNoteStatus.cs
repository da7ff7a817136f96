namespace FiscalApp.Models
{
    public enum CreditNoteStatus
    {
        Approved = 1,
        Draft,
        Final,
        FullyRefunded,
        PartiallyApplied,
        PartiallyRefunded,
        Posted,
        Void,
    }
}
