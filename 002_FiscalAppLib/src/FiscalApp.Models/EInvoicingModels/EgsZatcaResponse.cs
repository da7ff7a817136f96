/*
 * Reply to an EGS submission: success flag, status code, clearance status, error and warning
 * messages, QR code, ZATCA invoice hash, UID and PIH, and an optional signed XML and cleared
 * invoice.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EgsZatcaResponse
    {
        public string ClearanceStatus { get; set; }
        public string? ClearedInvoice { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSuccess { get; set; }
        public string QRCode { get; set; }
        public string? SingedXML { get; set; }
        public int StatusCode { get; set; }
        public string WarningMessage { get; set; }
        public string ZatcaInvoiceHash { get; set; }
        public string ZatcaInvoiceUID { get; set; }
        public string ZatcaPIH { get; set; }
    }
}
