namespace FiscalApp.Models.EInvoicingModels
{
    public enum BatchAllocationMode
    {
        Manual = 1,
    }
}
