namespace FiscalApp.Models.CompanyModels
{
    public class TenantSetupOptions
    {
        public string AdditionalNo { get; set; }
        public int BaseCurrencyId { get; set; }
        public string BranchAddress { get; set; }
        public int? BranchCityId { get; set; }
        public string? BranchCode { get; set; }
        public string? BranchName { get; set; }
        public int? BranchRegionId { get; set; }
        public string BuildingNo { get; set; }
        public int ChartTemplateId { get; set; }
        public int? CityId { get; set; }
        public int CountryId { get; set; }
        public string District { get; set; }
        public SetupEInvoice EInvoice { get; set; }
        public string EmailTemplates { get; set; }
        public string? LogoBase64 { get; set; }
        public List<SetupNumbering> Numbering { get; set; }
        public string PostalCode { get; set; }
        public SetupPreferences Preferences { get; set; }
        public string PrintTemplates { get; set; }
        public int? RegionId { get; set; }
        public string RoleTemplates { get; set; }
        public bool SeedTaxes { get; set; }
        public string StreetName { get; set; }
        public string Users { get; set; }
        public string? WarehouseCode { get; set; }
        public string? WarehouseName { get; set; }
    }
}
