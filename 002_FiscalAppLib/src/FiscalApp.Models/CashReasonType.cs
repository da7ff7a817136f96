namespace FiscalApp.Models
{
    public enum CashReasonType
    {
        Refund = 1,
    }
}
