/*
 * Whether batches are allocated manually (1) or automatically (2).
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public enum BatchAllocationMode
    {
        Manual = 1,
        Auto = 2,
    }
}
