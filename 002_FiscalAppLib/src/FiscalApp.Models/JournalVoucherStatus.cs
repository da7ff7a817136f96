namespace FiscalApp.Models
{
    public enum JournalVoucherStatus
    {
        Approved = 1,
        Cancelled,
        Draft,
        Posted,
        Void,
    }
}
