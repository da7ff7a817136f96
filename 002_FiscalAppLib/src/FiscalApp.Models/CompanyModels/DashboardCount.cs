/*
 * A label with its count, one point in a dashboard series.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class DashboardCount
    {
        public int Count { get; set; }
        public string Label { get; set; }
    }
}
