namespace FiscalApp.Models
{
    public enum PaymentStatus
    {
        Cancelled = 1,
        ConfirmPayment,
        Confirmed,
        Open,
        Paid,
        Partial,
        PartialPaid,
        Pending,
        Unpaid,
    }
}
