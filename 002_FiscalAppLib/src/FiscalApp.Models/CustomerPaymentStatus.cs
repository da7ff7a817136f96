namespace FiscalApp.Models
{
    public enum CustomerPaymentStatus
    {
        CANCELLED = 1,
        Cancelled,
        Completed,
        Confirmed,
        Draft,
        Finalized,
        OnAccount,
        Posted,
        Received,
    }
}
