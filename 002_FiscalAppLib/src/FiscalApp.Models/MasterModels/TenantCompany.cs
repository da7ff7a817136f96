/*
 * Holds a tenant company's registration names and numbers, its Vat registration number, address
 * parts, logo bytes and its branch and user limits. BaseCurrencyId sits beside a loaded
 * BaseCurrency object and the AssignedCurrencies list, and CountryId sits beside the country
 * object. RegionId and CityId are nullable ids kept next to the CityName and District text.
 */
using FiscalApp.Models.CommonModels;

namespace FiscalApp.Models.MasterModels
{
    public class TenantCompany
    {
        public string AdditionalNo { get; set; }
        public List<Currency> AssignedCurrencies { get; set; }
        public Currency BaseCurrency { get; set; }
        public int BaseCurrencyId { get; set; }
        public string BuildingNo { get; set; }
        public string CityName { get; set; }
        public string CompanyRegName { get; set; }
        public string CompanyRegNumber { get; set; }
        public string CompanyRegRegionalName { get; set; }
        public string CompanyVatRegNumber { get; set; }
        public int? CountryId { get; set; }
        public string District { get; set; }
        public int Id { get; set; }
        public byte[] LogoImage { get; set; }
        public int MaxBranchLimit { get; set; }
        public int MaxUserLimit { get; set; }
        public string Name { get; set; }
        public string PostalCode { get; set; }
        public string SecretCode { get; set; }
        public string StreetName { get; set; }
        public Country country { get; set; }
        public int? RegionId { get; set; }
        public int? CityId { get; set; }
    }
}
