/*
 * Reset confirmation: the company name and master password.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TenantDatabaseResetRequest
    {
        public string ConfirmCompanyName { get; set; }
        public string MasterPassword { get; set; }
    }
}
