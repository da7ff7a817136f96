namespace FiscalApp.Models
{
    public enum StockResetDispatchMode
    {
        MoveStartDate = 1,
    }
}
