namespace FiscalApp.Models.EInvoicingModels
{
    public enum BatchAllocationRule
    {
        Fefo = 1,
        Fifo,
    }
}
