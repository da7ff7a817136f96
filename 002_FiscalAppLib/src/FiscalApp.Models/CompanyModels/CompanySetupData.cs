namespace FiscalApp.Models.CompanyModels
{
    public class CompanySetupData
    {
        public string AdminEmail { get; set; }
        public int BusinessType { get; set; }
        public List<LibChartTemplate> ChartTemplates { get; set; }
        public List<SetupListItem> Cities { get; set; }
        public string CompanyActivity { get; set; }
        public string? CompanyCurrencyCode { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyTin { get; set; }
        public bool CounterpartyRequired { get; set; }
        public List<SetupListItem> Countries { get; set; }
        public string CountryCode { get; set; }
        public List<SetupListItem> Currencies { get; set; }
        public string CurrencyCode { get; set; }
        public TenantSetupOptions Defaults { get; set; }
        public string DiscountAllowedLine { get; set; }
        public string DocumentSetting { get; set; }
        public List<LibEmailTemplate> EmailTemplates { get; set; }
        public string EmailTypesWithTemplates { get; set; }
        public List<string> ExistingRoles { get; set; }
        public int ExistingUsers { get; set; }
        public bool HasAccounts { get; set; }
        public bool HasBaseCurrency { get; set; }
        public bool HasBranch { get; set; }
        public bool HasLogo { get; set; }
        public bool HasTaxes { get; set; }
        public bool HasWarehouse { get; set; }
        public bool InvoiceLevelDimensionsEnabled { get; set; }
        public bool LineLevelDimensionsEnabled { get; set; }
        public string ListCategoryChild { get; set; }
        public string ListCategoryParent { get; set; }
        public string Office { get; set; }
        public List<LibPrintTemplate> PrintTemplates { get; set; }
        public string PrintTypesWithTemplates { get; set; }
        public string ProductType { get; set; }
        public List<SetupListItem> Regions { get; set; }
        public int SetupStep { get; set; }
        public decimal SurchargeRate { get; set; }
        public string TaxPayerPortalType { get; set; }
        public string UnitOfMeasure { get; set; }
        public int UserLimit { get; set; }
        public string UserSame { get; set; }
        public string VatCode { get; set; }
        public string VatNumber { get; set; }
        public decimal VatRate { get; set; }
        public string VatType { get; set; }
        public string currencyMapped { get; set; }
        public string currencyNotAllowed { get; set; }
        public string currencySetup { get; set; }
        public string defaultCurrency { get; set; }
        public SetupListItem[] district { get; set; }
        public string legacy_number_enabled { get; set; }
        public string level_2_controls { get; set; }
        public SetupListItem[] region { get; set; }
        public bool surcharge_from_2996 { get; set; }
    }
}
