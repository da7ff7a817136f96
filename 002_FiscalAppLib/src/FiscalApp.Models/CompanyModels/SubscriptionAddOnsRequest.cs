/*
 * Requested counts of extra branches, employees, users and vans for a subscription.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SubscriptionAddOnsRequest
    {
        public int ExtraBranches { get; set; }
        public int ExtraEmployees { get; set; }
        public int ExtraUsers { get; set; }
        public int ExtraVans { get; set; }
    }
}
