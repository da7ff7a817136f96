namespace FiscalApp.Models.EInvoicingModels
{
    public enum EInvoiceStatus
    {
        Approved = 1,
        Cleared,
        Delivered,
        Error,
        Failed,
        Generated,
        None,
        NotSent,
        Pending,
        PossibleSuccess,
        Queued,
        Rejected,
        Reported,
        Submitted,
    }
}
