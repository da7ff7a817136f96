namespace FiscalApp.Models.CompanyModels
{
    public class AdminUser
    {
        public string Email { get; set; }
        public bool HasUaeRegion { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsSuperUser { get; set; }
        // TODO method IsSuperUserEmail: boolx1 | string
        public static string IsUaeRegionName { get; set; }
        public string Name { get; set; }
        public string? NewPassword { get; set; }
        public string? PasswordHash { get; set; }
        public List<int> RegionIds { get; set; }
        public string RegionNames { get; set; }
        public static string SuperUserEmail { get; set; }
    }
}
