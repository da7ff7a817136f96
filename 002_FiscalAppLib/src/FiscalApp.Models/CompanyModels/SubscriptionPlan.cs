/*
 * A subscription plan: name, price, billing cycle code, branch and user limits, optional van and
 * employee limits, prices for extra branches, users, vans and employees, and switches for POS,
 * fixed assets and payroll.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SubscriptionPlan
    {
        public int Id { get; set; }
        public string PlanName { get; set; }
        public int MaxBranchLimit { get; set; }
        public int MaxUserLimit { get; set; }
        public decimal Price { get; set; }
        public int BillingCycle { get; set; }
        public bool EnablePos { get; set; }
        public bool EnableFixedAssets { get; set; }
        public bool EnablePayroll { get; set; }
        public decimal ExtraBranchPrice { get; set; }
        public decimal ExtraUserPrice { get; set; }
        public int? MaxVanLimit { get; set; }
        public int? MaxEmployeeLimit { get; set; }
        public decimal ExtraVanPrice { get; set; }
        public decimal ExtraEmployeePrice { get; set; }
    }
}
