namespace FiscalApp.Models.CompanyModels
{
    public class AdminDashboard
    {
        public dynamic ActiveUsers { get; set; }
        public List<DashboardCount> ByPlan { get; set; }
        public List<DashboardCount> ByRegion { get; set; }
        public List<DashboardCompanyRow> ExpiringSoon { get; set; }
        public List<DashboardCount> NewCompaniesByMonth { get; set; }
        public int NoRegion { get; set; }
        public List<DashboardCompanyRow> RecentCompanies { get; set; }
        public dynamic TotalUsers { get; set; }
    }
}
