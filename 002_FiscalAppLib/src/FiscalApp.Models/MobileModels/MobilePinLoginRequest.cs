/*
 * Carries a PIN sign-in with the app version and an optional client IP address and user agent.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobilePinLoginRequest
    {
        public string AppVersion { get; set; }
        public string? ClientIpAddress { get; set; }
        public string? ClientUserAgent { get; set; }
        public string Pin { get; set; }
    }
}
