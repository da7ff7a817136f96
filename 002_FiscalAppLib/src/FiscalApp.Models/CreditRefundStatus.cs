namespace FiscalApp.Models
{
    public enum CreditRefundStatus
    {
        Refunded = 1,
    }
}
