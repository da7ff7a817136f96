/*
 * Reorder filter choices; LowStock is 1 and Shortfall follows as 2.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum ReorderStatusFilter
    {
        LowStock = 1,
        Shortfall,
    }
}
