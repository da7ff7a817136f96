namespace FiscalApp.Models
{
    public enum FundTransferStatus
    {
        Active = 1,
        Cancelled,
        Posted,
    }
}
