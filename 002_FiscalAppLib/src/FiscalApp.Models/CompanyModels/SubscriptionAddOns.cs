/*
 * A subscription's plan with the branches, users, vans and employees it includes, the prices for
 * extras, and how many extras are taken; the plan's van and employee counts may be null.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SubscriptionAddOns
    {
        public int SubscriptionId { get; set; }
        public int PlanId { get; set; }
        public string PlanName { get; set; }
        public decimal PlanPrice { get; set; }
        public int PlanBranches { get; set; }
        public int PlanUsers { get; set; }
        public decimal ExtraBranchPrice { get; set; }
        public decimal ExtraUserPrice { get; set; }
        public int ExtraBranches { get; set; }
        public int ExtraUsers { get; set; }
        public int? PlanVans { get; set; }
        public int? PlanEmployees { get; set; }
        public decimal ExtraVanPrice { get; set; }
        public decimal ExtraEmployeePrice { get; set; }
        public int ExtraVans { get; set; }
        public int ExtraEmployees { get; set; }
    }
}
