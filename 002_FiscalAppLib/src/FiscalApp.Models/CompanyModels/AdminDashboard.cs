/*
 * Platform-wide admin dashboard figures: company counts by active state, plan coverage, expiry
 * window and missing region, monthly revenue and user counts, plus label-and-count series by
 * region, plan and month, and two short company lists.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class AdminDashboard
    {
        public int TotalCompanies { get; set; }
        public int ActiveCompanies { get; set; }
        public int InactiveCompanies { get; set; }
        public int WithCurrentPlan { get; set; }
        public int WithoutCurrentPlan { get; set; }
        public int ExpiringIn7Days { get; set; }
        public int ExpiringIn30Days { get; set; }
        public int NoRegion { get; set; }
        public decimal MonthlyRevenue { get; set; }
        public int TotalUsers { get; set; }
        public int ActiveUsers { get; set; }
        /// <summary>
        /// Each series is a list of DashboardCount label and count pairs.
        /// </summary>
        public List<DashboardCount> ByRegion { get; set; }
        public List<DashboardCount> ByPlan { get; set; }
        public List<DashboardCount> NewCompaniesByMonth { get; set; }
        public List<DashboardCompanyRow> ExpiringSoon { get; set; }
        public List<DashboardCompanyRow> RecentCompanies { get; set; }
    }
}
