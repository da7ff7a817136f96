namespace FiscalApp.Models
{
    public enum StockFlow
    {
        Decrease = 1,
        In,
        Out,
    }
}
