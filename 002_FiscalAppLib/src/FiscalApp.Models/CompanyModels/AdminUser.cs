using System.Text.RegularExpressions;

namespace FiscalApp.Models.CompanyModels
{
    public class AdminUser
    {
        public string Email { get; set; }
        public bool HasUaeRegion { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        // The super user is the one identity with this email; it sees every region.
        public bool IsSuperUser => IsSuperUserEmail(Email);
        public static bool IsSuperUserEmail(string email) =>
            string.Equals(email?.Trim(), SuperUserEmail, StringComparison.OrdinalIgnoreCase);
        // A platform region that stands for the UAE, by its name.
        public static bool IsUaeRegionName(string name) =>
            Regex.IsMatch(name ?? "", @"\bU\.?A\.?E\b|EMIRATES|الإمارات", RegexOptions.IgnoreCase);
        public string Name { get; set; }
        public string? NewPassword { get; set; }
        public string? PasswordHash { get; set; }
        public List<int> RegionIds { get; set; }
        public string RegionNames { get; set; }
        public const string SuperUserEmail = "superuser@fenrezo.com";
    }
}
