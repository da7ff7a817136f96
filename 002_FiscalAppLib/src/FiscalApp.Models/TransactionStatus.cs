namespace FiscalApp.Models
{
    // The Draft status every document table shares.
    public enum TransactionStatus
    {
        Draft = 1,
    }
}
