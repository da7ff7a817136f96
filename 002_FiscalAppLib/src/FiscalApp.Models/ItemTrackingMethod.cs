/*
 * Defines two methods, Normal as 1 and Batch as 2, matching InventoryTrackingMethod's numbers.
 */
namespace FiscalApp.Models
{
    public enum ItemTrackingMethod
    {
        Normal = 1,
        Batch = 2,
    }
}
