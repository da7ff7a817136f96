/*
 * E-invoice setup: regime code, optional gateway URL and the GatewayApiKeyEncrypted value.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupEInvoice
    {
        public string GatewayApiKeyEncrypted { get; set; }
        public string? GatewayUrl { get; set; }
        public int Regime { get; set; }
    }
}
