/*
 * Stock movement direction as a sign: In is +1, Out and Decrease are -1.
 */
namespace FiscalApp.Models
{
    public enum StockFlow
    {
        In = 1,
        Out = -1,
        Decrease = Out,
    }
}
