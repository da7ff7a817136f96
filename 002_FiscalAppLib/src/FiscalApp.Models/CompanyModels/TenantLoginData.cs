/*
 * Data gathered for a tenant user at login: company and user identity, plan limits and feature
 * switches, subscription plan and expiry, rights and allowed branches, preferences and UI
 * language, and lookup lists such as countries, regions, cities, currencies, taxes, payment modes
 * and terms, client types and custom fields.
 */
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UserModels;

namespace FiscalApp.Models.CompanyModels
{
    public class TenantLoginData
    {
        public List<Country> ActiveCountries { get; set; }
        public List<AllowedBranchAccess> AllowedBranches { get; set; }
        public List<City> Cities { get; set; }
        public List<ClientType> ClientTypes { get; set; }
        public int CompanyId { get; set; }
        public bool CompanyIsActive { get; set; }
        public string CompanyName { get; set; }
        public string CompanyTaxId { get; set; }
        public List<VoucherTypeCustomFieldConfig> CustomFields { get; set; }
        public string? DefaultLandingRoute { get; set; }
        public string? DefaultNavGroup { get; set; }
        public string HashedConnectionString { get; set; }
        public bool IsMaster { get; set; }
        /// <summary>
        /// LoginSessionId is a long, unlike the other ids here.
        /// </summary>
        public long LoginSessionId { get; set; }
        public List<PaymentMode> PaymentModes { get; set; }
        public List<PaymentTerm> PaymentTerms { get; set; }
        public bool PlanFixedAssetsEnabled { get; set; }
        /// <summary>
        /// All four plan limits are plain ints here, while SubscriptionPlan keeps its van and
        /// employee limits nullable.
        /// </summary>
        public int PlanMaxBranchLimit { get; set; }
        public int PlanMaxEmployeeLimit { get; set; }
        public int PlanMaxUserLimit { get; set; }
        public int PlanMaxVanLimit { get; set; }
        public bool PlanPayrollEnabled { get; set; }
        public bool PlanPosEnabled { get; set; }
        public List<Region> Regions { get; set; }
        public List<RoleRight> Rights { get; set; }
        public string SecretCode { get; set; }
        public DateTime? SubscriptionExpiryDate { get; set; }
        public string SubscriptionPlanName { get; set; }
        public List<TaxTemplate> Taxes { get; set; }
        public int TenantAppUserId { get; set; }
        public List<TenantCurrency> TenantCurrencies { get; set; }
        public string? UiLanguage { get; set; }
        public string UserEmail { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public Preference preference { get; set; }
    }
}
