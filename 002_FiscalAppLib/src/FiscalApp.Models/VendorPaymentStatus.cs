namespace FiscalApp.Models
{
    public enum VendorPaymentStatus
    {
        Cancelled = 1,
        Draft,
        Finalized,
        Paid,
    }
}
