namespace FiscalApp.Models
{
    public enum VendorCreditRefundStatus
    {
        Cancelled = 1,
        Completed,
        Saved,
    }
}
