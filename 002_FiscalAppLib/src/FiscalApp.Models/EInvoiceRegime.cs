/*
 * E-invoicing regime: 0 None, the default, 1 ZATCA phase 1, 2 ZATCA phase 2 and 3 PEPPOL PINT.
 * Aliases share these numbers, so ToString may return any of a value's names, and two aliases
 * cannot both be case labels in one switch.
 */
namespace FiscalApp.Models
{
    // TblPreference.EInvoiceRegime / TblEInvoiceRecord.Regime
    public enum EInvoiceRegime
    {
        None = 0,
        Off = None,
        ZatcaPhase1 = 1,
        KsaPhase1 = ZatcaPhase1,
        Ksa = ZatcaPhase1,
        ZatcaPhase2 = 2,
        KsaPhase2 = ZatcaPhase2,
        Phase2 = ZatcaPhase2,
        Zatca = ZatcaPhase2,
        PeppolPint = 3,
        Uae = PeppolPint,
        UaeFta = PeppolPint,
        UaePeppol = PeppolPint,
    }
}
