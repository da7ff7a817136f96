/*
 * One account on the dashboard: id, name, optional number, regional name and type name, and its
 * balance.
 */
namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardAccountRow
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal Balance { get; set; }
        public string? RegionalName { get; set; }
        public string? TypeName { get; set; }
    }
}
