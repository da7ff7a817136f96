namespace FiscalApp.Models
{
    public enum StockTransferStatus
    {
        Accepted = 1,
        Cancelled,
        Initiated,
    }
}
