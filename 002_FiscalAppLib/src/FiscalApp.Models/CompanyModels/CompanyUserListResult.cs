/*
 * A company's user list together with a TenantWarning message.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanyUserListResult
    {
        public string TenantWarning { get; set; }
        public List<CompanyUserInfo> Users { get; set; }
    }
}
