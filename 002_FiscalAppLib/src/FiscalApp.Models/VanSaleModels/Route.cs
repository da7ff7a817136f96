/*
 * Describes a route within a branch: its code, name, active flag and adding user, with the
 * branch's name and a customer count alongside.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class Route
    {
        public int Id { get; set; }
        public int BranchId { get; set; }
        public string? RouteCode { get; set; }
        public string? RouteName { get; set; }
        public bool IsActive { get; set; }
        public int UserIdAdd { get; set; }
        public string? BranchName { get; set; }
        public int CustomerCount { get; set; }
    }
}
