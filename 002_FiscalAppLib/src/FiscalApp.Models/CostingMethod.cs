namespace FiscalApp.Models
{
    public enum CostingMethod
    {
        Fifo = 1,
        MovingAverage,
    }
}
