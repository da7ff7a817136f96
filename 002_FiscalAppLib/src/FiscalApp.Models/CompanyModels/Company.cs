/*
 * A tenant company's master record: name, contact details and address parts, registration and VAT
 * numbers, country, city and region, its database connection string, branch and user limits, setup
 * progress, active flag, current subscription and users.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class Company
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string Address { get; set; }
        public string PhoneNo { get; set; }
        public string? Email { get; set; }
        public string MasterPassword { get; set; }
        public string WebSite { get; set; }
        public int? FirstMonth { get; set; }
        public int CountryId { get; set; }
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public int? CityId { get; set; }
        public string CityCode { get; set; }
        public string LogoImage { get; set; }
        public string CompanyRegName { get; set; }
        public string CompanyRegRegionalName { get; set; }
        public string CompanyRegNumber { get; set; }
        public string CompanyVatRegNumber { get; set; }
        public string BuildingNo { get; set; }
        public string StreetName { get; set; }
        public string District { get; set; }
        public string PostalCode { get; set; }
        public string AdditionalNo { get; set; }
        /// <summary>
        /// Connection string for the company's own database, in the form DatabaseConnectionInfo
        /// reads and writes.
        /// </summary>
        public string DbConnectionString { get; set; }
        public int MaxBranchLimit { get; set; }
        public int MaxUserLimit { get; set; }
        public string SecretCode { get; set; }
        public string InitDBResult { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// New instances start active unless set otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public int? RegionId { get; set; }
        public string RegionName { get; set; }
        public string BusinessType { get; set; }
        /// <summary>
        /// Setup progress; CompanySetupSteps names its values, of which TablesCreated is 1.
        /// </summary>
        public int SetupStep { get; set; }
        public DateTime? SetupCompletedAt { get; set; }
        /// <summary>
        /// Summary of the subscription in force, then the company's user accounts.
        /// </summary>
        public ActiveSubscriptionDetail CurrentSubscription { get; set; }
        public List<CompanyUser> Users { get; set; }
    }
}
