/*
 * Returns a signed-in device's id and token together with the tenant login data.
 */
using FiscalApp.Models.CompanyModels;

namespace FiscalApp.Models.MobileModels
{
    public class MobileSignInResult
    {
        public int DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public TenantLoginData Login { get; set; }
    }
}
