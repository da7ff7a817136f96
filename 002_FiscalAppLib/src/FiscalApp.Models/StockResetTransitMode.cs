namespace FiscalApp.Models
{
    public enum StockResetTransitMode
    {
        Block = 1,
    }
}
