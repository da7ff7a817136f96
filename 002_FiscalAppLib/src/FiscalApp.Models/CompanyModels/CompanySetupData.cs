/*
 * What the setup wizard needs for one company: its current step and basic details, pick lists for
 * countries, currencies, regions and cities, library chart, print and email templates, existing
 * roles and user counts, flags for parts already set up, and default options.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanySetupData
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string BusinessType { get; set; }
        public int SetupStep { get; set; }
        public string? AdminEmail { get; set; }
        public string VatNumber { get; set; }
        public string? CompanyCurrencyCode { get; set; }
        public List<SetupListItem> Countries { get; set; }
        public List<SetupListItem> Currencies { get; set; }
        public List<SetupListItem> Regions { get; set; }
        public List<SetupListItem> Cities { get; set; }
        public List<LibChartTemplate> ChartTemplates { get; set; }
        public List<LibPrintTemplate> PrintTemplates { get; set; }
        public List<LibEmailTemplate> EmailTemplates { get; set; }
        /// <summary>
        /// Voucher type ids that already have print or email templates; both lists start empty.
        /// </summary>
        public List<int> PrintTypesWithTemplates { get; set; } = new();
        public List<int> EmailTypesWithTemplates { get; set; } = new();
        public List<string> ExistingRoles { get; set; }
        /// <summary>
        /// Current user count, set beside the allowed limit below.
        /// </summary>
        public int ExistingUsers { get; set; }
        public int UserLimit { get; set; }
        public bool HasAccounts { get; set; }
        public bool HasBaseCurrency { get; set; }
        public bool HasBranch { get; set; }
        public bool HasLogo { get; set; }
        public bool HasTaxes { get; set; }
        public bool HasWarehouse { get; set; }
        public TenantSetupOptions Defaults { get; set; }
    }
}
