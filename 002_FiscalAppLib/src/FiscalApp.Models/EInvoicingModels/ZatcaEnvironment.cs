namespace FiscalApp.Models.EInvoicingModels
{
    public enum ZatcaEnvironment
    {
        Production = 1,
        Simulation,
    }
}
