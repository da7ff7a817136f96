namespace FiscalApp.Models
{
    public enum StockResetDispatchMode
    {
        MoveStartDate = 1,
        // open dispatch lines are recorded as dispatched
        ClearOpenLines = 2,
    }
}
