namespace FiscalApp.Models
{
    public enum TransactionStatus
    {
        Draft = 1,
    }
}
