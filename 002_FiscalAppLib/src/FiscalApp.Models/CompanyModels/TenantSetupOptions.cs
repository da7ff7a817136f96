/*
 * Holds everything a new-tenant setup collects in one object: base currency, chart template,
 * country and address parts, an optional first branch and warehouse, e-invoice and preference
 * sections, numbering, email and print template choices, role template strings, users, an optional
 * Base64 logo and whether to seed taxes.
 */
using FiscalApp.Models.CommonModels;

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
        /// <summary>
        /// The list properties start as empty lists, so a caller that sets none of them reads empty
        /// lists rather than null; EInvoice and Preferences have no initializer and stay null
        /// unless supplied.
        /// </summary>
        public List<SetupTemplateChoice> EmailTemplates { get; set; } = new();
        public string? LogoBase64 { get; set; }
        public List<SetupNumbering> Numbering { get; set; } = new();
        public string PostalCode { get; set; }
        public SetupPreferences Preferences { get; set; }
        public List<SetupTemplateChoice> PrintTemplates { get; set; } = new();
        public int? RegionId { get; set; }
        public List<string> RoleTemplates { get; set; } = new();
        public bool SeedTaxes { get; set; }
        public string StreetName { get; set; }
        public List<SetupUser> Users { get; set; } = new();
        public string? WarehouseAddress { get; set; }
        public string? WarehouseCode { get; set; }
        public string? WarehouseName { get; set; }
    }
}
