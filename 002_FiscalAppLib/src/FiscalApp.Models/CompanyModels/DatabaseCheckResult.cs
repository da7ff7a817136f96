/*
 * Outcome of checking a tenant database: connected, has fiscal tables, belongs to this company,
 * owner name, table count, server version and message.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class DatabaseCheckResult
    {
        public bool BelongsToThisCompany { get; set; }
        public bool Connected { get; set; }
        public bool HasFiscalTables { get; set; }
        public string Message { get; set; }
        public string OwnerCompanyName { get; set; }
        public string? ServerVersion { get; set; }
        public int TableCount { get; set; }
    }
}
