namespace FiscalApp.Models.VanSaleModels
{
    public class Route
    {
        public int BranchId { get; set; }
        public string? RouteCode { get; set; }
        public string? RouteName { get; set; }
        public int UserIdAdd { get; set; }
    }
}
