/*
 * A company user as listed: email, name, role name, master flag, TenantAppUserId and the
 * TenantIsActive flag.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanyUserInfo
    {
        public string Email { get; set; }
        public int Id { get; set; }
        public bool IsMaster { get; set; }
        public string? Name { get; set; }
        public string? RoleName { get; set; }
        public int TenantAppUserId { get; set; }
        public bool TenantIsActive { get; set; }
    }
}
