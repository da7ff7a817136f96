/*
 * Defines allocation states: Open as 1 and Cancelled as 2.
 */
namespace FiscalApp.Models
{
    // TblLandedCostAllocation.Status
    public enum LandedCostAllocationStatus
    {
        Open = 1,
        Cancelled = 2,
    }
}
