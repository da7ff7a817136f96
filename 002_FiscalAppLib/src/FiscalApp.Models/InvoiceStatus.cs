namespace FiscalApp.Models
{
    public enum InvoiceStatus
    {
        CancelBegin = 1,
        Cancelled,
        CancelledDraft,
        Completed,
        Deleted,
        Draft,
        Final,
        Finalized,
        FullySettled,
        NormalOperation,
        Open,
        PartiallyPaid,
        PaymentReceived,
        Posted,
        Rejected,
        Void,
    }
}
