/*
 * Stored e-invoice outcome for one document, keyed by RefType and an optional RefTrId: regime,
 * status, Uuid, Hash, Pih, Icv, QR code, submission time and response log. Seller Arabic and
 * English names, seller VAT number and country code are kept on the record as snapshots.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceRecord
    {
        public string CountryCodeSnapshot { get; set; }
        public string Hash { get; set; }
        public int? Icv { get; set; }
        public string Pih { get; set; }
        public string QrCode { get; set; }
        public long? RefTrId { get; set; }
        public string RefType { get; set; }
        public EInvoiceRegime Regime { get; set; }
        public string ResponseLog { get; set; }
        public string SellerNameArSnapshot { get; set; }
        public string SellerNameEnSnapshot { get; set; }
        public string SellerVatNumberSnapshot { get; set; }
        public EInvoiceStatus Status { get; set; }
        public DateTime SubmittedAt { get; set; }
        public string Uuid { get; set; }
    }
}
