namespace FiscalApp.Models
{
    public enum StockResetTransitMode
    {
        Block = 1,
        // closed without stock: the value in transit is written off to Inventory Adjustment
        CloseWithoutStock = 2,
    }
}
