/*
 * One company line on the admin dashboard lists: name, region, plan, expiry and creation dates,
 * and active flag.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class DashboardCompanyRow
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string? RegionName { get; set; }
        public string? PlanName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? CreatedAt { get; set; }
        public bool IsActive { get; set; }
    }
}
