/*
 * What an e-invoice attempt returns: success flag and error message, status, optional regime,
 * Uuid, Hash, Pih, Icv, Base64 QR code and the raw response; a null Regime means unset, which is
 * distinct from None.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceResult
    {
        public string ErrorMessage { get; set; }
        public string Hash { get; set; }
        public int? Icv { get; set; }
        public string Pih { get; set; }
        public string QrCodeBase64 { get; set; }
        public string RawResponse { get; set; }
        public EInvoiceRegime? Regime { get; set; }
        public EInvoiceStatus Status { get; set; }
        public bool Success { get; set; }
        public string Uuid { get; set; }
    }
}
