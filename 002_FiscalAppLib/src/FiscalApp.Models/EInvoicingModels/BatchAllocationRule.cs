/*
 * Batch pick rule: Fifo (1) or Fefo (2).
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public enum BatchAllocationRule
    {
        Fifo = 1,
        Fefo = 2,
    }
}
