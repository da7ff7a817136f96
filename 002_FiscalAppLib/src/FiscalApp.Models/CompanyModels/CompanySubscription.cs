/*
 * A company's subscription to a plan: start and end dates, status code, auto-renew flag, and
 * counts of extra branches, users, vans and employees on top.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanySubscription
    {
        public DateTime EndDate { get; set; }
        public int ExtraBranches { get; set; }
        public int ExtraEmployees { get; set; }
        public int ExtraUsers { get; set; }
        public int ExtraVans { get; set; }
        public bool IsAutoRenew { get; set; }
        public int PlanId { get; set; }
        public DateTime StartDate { get; set; }
        public int Status { get; set; }
    }
}
