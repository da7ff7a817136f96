/*
 * Gives the UAE regime the same number as EInvoiceRegime.Uae.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public enum EInvoiceRegimeFlag
    {
        Uae = (int)EInvoiceRegime.Uae,
    }
}
