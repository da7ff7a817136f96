/*
 * Holds a user account: login name, email, password field, role id with the loaded Role, active
 * and master flags, an all-branch access flag, a POS-only flag and a POS PIN hash. UiLanguage and
 * DefaultNavGroup may be null.
 */
namespace FiscalApp.Models.UserModels
{
    public class AppUser
    {
        public DateTime CreatedAt { get; set; }
        public string? DefaultNavGroup { get; set; }
        public string Email { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsMaster { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public int RoleId { get; set; }
        public string? UiLanguage { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Role UserRole { get; set; }
        public string UserName { get; set; }
        public bool HasAllBranchAccess { get; set; }
        public string PosPinHash { get; set; }
        public bool IsPosOnly { get; set; }
    }
}
