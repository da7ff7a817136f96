/*
 * Gives a pairing code, the user it is for and its expiry time.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobilePairCode
    {
        public string Code { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string UserName { get; set; }
    }
}
