/*
 * Carries a device's pairing attempt: the pair code, an optional PIN, device name, app version and
 * optional client IP address and user agent.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobilePairRequest
    {
        public string AppVersion { get; set; }
        public string? ClientIpAddress { get; set; }
        public string? ClientUserAgent { get; set; }
        public string DeviceName { get; set; }
        public string PairCode { get; set; }
        public string? Pin { get; set; }
    }
}
