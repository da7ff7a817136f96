namespace FiscalApp.Models.CompanyModels
{
    public class Company
    {
        public string AdditionalNo { get; set; }
        public string Address { get; set; }
        public string BuildingNo { get; set; }
        public int BusinessType { get; set; }
        public string CompanyName { get; set; }
        public string CompanyRegName { get; set; }
        public string CompanyRegNumber { get; set; }
        public string CompanyRegRegionalName { get; set; }
        public string CompanyVatRegNumber { get; set; }
        public string CountryCode { get; set; }
        public int CountryId { get; set; }
        public string CountryName { get; set; }
        public string CurrencyMapped { get; set; }
        public string CurrencySetup { get; set; }
        public ActiveSubscriptionDetail CurrentSubscription { get; set; }
        public string DbConnectionString { get; set; }
        public string District { get; set; }
        public string? Email { get; set; }
        public bool HoldsFiscalInvoice { get; set; }
        public int Id { get; set; }
        public string MasterPassword { get; set; }
        public string PostalCode { get; set; }
        public string SecretCode { get; set; }
        public int SetupStep { get; set; }
        public string StreetName { get; set; }
        public string Tin { get; set; }
        public List<CompanyUser> Users { get; set; }
        public string legacy_number_enabled { get; set; }
        public string level_2_controls { get; set; }
        public int surcharge_from_2996 { get; set; }
    }
}
