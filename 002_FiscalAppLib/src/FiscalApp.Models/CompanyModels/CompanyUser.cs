/*
 * A user account of a company: login, name and contact details, password, active and master flags,
 * the TenantAppUserId link and secret_code.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanyUser
    {
        public int CompanyId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsMaster { get; set; }
        public string LastName { get; set; }
        public string Password { get; set; }
        public string Phone { get; set; }
        public int TenantAppUserId { get; set; }
        public string UserName { get; set; }
        public string secret_code { get; set; }
    }
}
