/*
 * Names the two stored ZatcaEnvironment values, simulation and production.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    // TblPreference.ZatcaEnvironment
    public enum ZatcaEnvironment
    {
        Simulation = 1,
        Production = 2,
    }
}
