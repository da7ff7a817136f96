namespace FiscalApp.Models
{
    // PaymentStatus of invoices, bills and opening balances; Confirmed / Cancelled are payment Status values
    public enum PaymentStatus
    {
        Unpaid = 1,
        Open = Unpaid,
        Pending = Unpaid,
        Partial = 2,
        PartialPaid = Partial,
        Paid = 3,
        Confirmed = (int)CustomerPaymentStatus.Confirmed,
        ConfirmPayment = Confirmed,
        Cancelled = (int)CustomerPaymentStatus.Cancelled,
    }
}
