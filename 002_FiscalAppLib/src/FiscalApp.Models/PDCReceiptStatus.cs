namespace FiscalApp.Models
{
    public enum PDCReceiptStatus
    {
        Bounced = 1,
        Cancelled,
        Cleared,
        Deposited,
        Pending,
        Received,
    }
}
