namespace FiscalApp.Models
{
    public enum CustomerCreditRefundStatus
    {
        Cancelled = 1,
        Completed,
        Posted,
    }
}
