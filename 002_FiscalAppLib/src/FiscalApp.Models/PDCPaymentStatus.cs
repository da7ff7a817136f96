namespace FiscalApp.Models
{
    public enum PDCPaymentStatus
    {
        Bounced = 1,
        Cancelled,
        Cleared,
        Issued,
        Pending,
    }
}
