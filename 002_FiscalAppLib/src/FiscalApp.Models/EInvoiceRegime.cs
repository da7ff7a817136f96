namespace FiscalApp.Models
{
    public enum EInvoiceRegime
    {
        Ksa = 1,
        KsaPhase1,
        KsaPhase2,
        None,
        Off,
        PeppolPint,
        Phase2,
        Uae,
        UaeFta,
        UaePeppol,
        Zatca,
        ZatcaPhase1,
        ZatcaPhase2,
    }
}
