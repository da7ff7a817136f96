/*
 * Priority levels use explicit values 1 to 3, so 0 matches none of them.
 */
namespace FiscalApp.Models.InventoryModels
{
    public enum AssemblyRequestPriority
    {
        Low = 1,
        Normal = 2,
        High = 3,
    }
}
