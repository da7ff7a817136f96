/*
 * Defines request states Pending, Converted and Cancelled, stored as 1 to 3.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblInventoryRequest.Status
    public enum InventoryRequestStatus
    {
        Pending = 1,
        Converted = 2,
        Cancelled = 3,
    }
}
