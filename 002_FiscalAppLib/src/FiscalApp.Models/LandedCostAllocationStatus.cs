namespace FiscalApp.Models
{
    public enum LandedCostAllocationStatus
    {
        Cancelled = 1,
        Open,
    }
}
