/*
 * A PIN login for one user id, with the client's IP address and user agent, both optional.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPinLoginRequest
    {
        public string? ClientIpAddress { get; set; }
        public string? ClientUserAgent { get; set; }
        public string Pin { get; set; }
        public int UserId { get; set; }
    }
}
