namespace FiscalApp.Models
{
    public enum StockStatus
    {
        Available = 1,
        InStock,
        PackingInProgress,
        PendingPack,
    }
}
