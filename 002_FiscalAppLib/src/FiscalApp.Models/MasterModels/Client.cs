/*
 * Holds a client record: identity and codes, classification ids, tax settings, contact details,
 * structured address parts, credit and discount limits, allowed invoice kinds, optional map
 * location, e-invoice fields, and display names for country and city.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Client
    {
        public int CityId { get; set; }
        public string? ClientCode { get; set; }
        /// <summary>
        /// ClientCode is a nullable string, while ClientCodeId is a plain int.
        /// </summary>
        public int ClientCodeId { get; set; }
        public int? ClientGroupId { get; set; }
        public string? ClientName { get; set; }
        public int ClientTypeId { get; set; }
        public int CountryId { get; set; }
        public int CurrencyId { get; set; }
        /// <summary>
        /// The Default ids, ClientGroupId, PriceListId and VendorId are nullable, so absence is
        /// null. Other ids such as CityId, CountryId and TaxId are plain ints and default to 0.
        /// </summary>
        public int? DefaultPayModeId { get; set; }
        public int? DefaultPayTermId { get; set; }
        public int? DefaultSalesManId { get; set; }
        public int Id { get; set; }
        public bool IsTaxable { get; set; }
        public int TaxId { get; set; }
        public char TypeCode { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public string? VatRegNo { get; set; }
        public string RegionalName { get; set; }
        public string CompanyName { get; set; }
        public string CompanyRegNumber { get; set; }
        public string ContactPerson { get; set; }
        public string AccountantName { get; set; }
        public string PhoneNo { get; set; }
        public string Email { get; set; }
        public string WebAddr { get; set; }
        public string BillAddress { get; set; }
        public string ShipAddress { get; set; }
        public bool AllowChangeSalesMan { get; set; }
        public int? PriceListId { get; set; }
        public string BankAccountNo { get; set; }
        public int CreditCustomerType { get; set; }
        /// <summary>
        /// Credit limits and the discount and retention percentages are plain decimals, so an unset
        /// value reads 0.
        /// </summary>
        public decimal CreditLimit { get; set; }
        public decimal CreditInvoiceLimit { get; set; }
        public decimal MaxDiscountPercentage { get; set; }
        public decimal MinDiscountPercentage { get; set; }
        public decimal RetentionPercentage { get; set; }
        /// <summary>
        /// AllowCashInvoice and AllowCreditInvoice are separate flags, so both can be true, or both
        /// false, at once.
        /// </summary>
        public bool AllowCashInvoice { get; set; }
        public bool AllowCreditInvoice { get; set; }
        public string BuildingNo { get; set; }
        public string StreetName { get; set; }
        public string RegionalStreetName { get; set; }
        public string District { get; set; }
        public string RegionalDistrict { get; set; }
        public string PostalCode { get; set; }
        public string POBox { get; set; }
        public string AdditionalNo { get; set; }
        /// <summary>
        /// Location fields are nullable decimals here, unlike the non-nullable ones in
        /// AddClientFromVanRequest.
        /// </summary>
        public decimal? LocationLat { get; set; }
        public decimal? LocationLng { get; set; }
        public decimal? LocationAccuracy { get; set; }
        public int? VendorId { get; set; }
        public int? eInvoiceType { get; set; }
        public string PeppolEndpointId { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// CountryName through RegionalCityName carry display text alongside the CountryId and
        /// CityId numbers.
        /// </summary>
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public string RegionalCountryName { get; set; }
        public string CityName { get; set; }
        public string RegionalCityName { get; set; }
    }
}
