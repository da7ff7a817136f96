/*
 * Request states run from 1 to 5, so an uninitialized value of 0 names no state.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblAssemblyRequest.Status
    public enum AssemblyRequestStatus
    {
        Draft = 1,
        Posted = 2,
        InProduction = 3,
        Produced = 4,
        Cancelled = 5,
    }
}
