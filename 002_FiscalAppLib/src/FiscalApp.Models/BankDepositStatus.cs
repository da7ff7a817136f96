namespace FiscalApp.Models
{
    public enum BankDepositStatus
    {
        Cancelled = 1,
        Draft,
        Posted,
        Recorded,
    }
}
