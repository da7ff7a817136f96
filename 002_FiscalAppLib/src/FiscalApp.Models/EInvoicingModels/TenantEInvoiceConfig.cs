/*
 * Holds one tenant's e-invoicing settings: the regime, the seller's English and Arabic names and
 * VAT number, the gateway address and key, the Egs identifiers, and separate groups of fields for
 * the UAE service provider and for ZATCA, each with its own start date. It is a plain property bag
 * with no logic, so no field is checked or defaulted here.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.EInvoicingModels
{
    public class TenantEInvoiceConfig
    {
        public int? CompanyId { get; set; }
        public string CountryCode { get; set; }
        public string? EgsClientUid { get; set; }
        public string EgsComputerUniqueId { get; set; }
        public string? EgsDeviceUid { get; set; }
        public string? GatewayApiKey { get; set; }
        public string? GatewayUrl { get; set; }
        public EInvoiceRegime Regime { get; set; }
        public string SellerNameAr { get; set; }
        public string SellerNameEn { get; set; }
        public string SellerVatNumber { get; set; }
        public string UaeAspClientId { get; set; }
        public string? UaeAspClientSecret { get; set; }
        public string UaeAspCode { get; set; }
        public int? UaeAspEnvironment { get; set; }
        public DateTime? UaeEInvoiceStartDate { get; set; }
        public ZatcaEnvironment? ZatcaEnvironment { get; set; }
        public DateTime? ZatcaPhase2StartDate { get; set; }
    }
}
