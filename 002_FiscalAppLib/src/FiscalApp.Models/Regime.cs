/*
 * Phase2 takes its number from EInvoiceRegime.ZatcaPhase2.
 */
namespace FiscalApp.Models
{
    public enum Regime
    {
        Phase2 = (int)EInvoiceRegime.ZatcaPhase2,
    }
}
