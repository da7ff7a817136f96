/*
 * Stock costing choice, FIFO (1) or moving average (2); 0 names neither.
 */
namespace FiscalApp.Models
{
    // TblPreference.CostingMethod / TblItem.CostingMethod
    public enum CostingMethod
    {
        Fifo = 1,
        MovingAverage = 2,
    }
}
