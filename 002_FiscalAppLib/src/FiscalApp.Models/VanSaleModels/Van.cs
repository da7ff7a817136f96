/*
 * Describes a van: its codes, name, plate, warehouse and branch, and an optional driver user and
 * route, with their names alongside the ids. Only the driver and route ids are nullable, so a van
 * can be without either, but never without a warehouse or branch id.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class Van
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string? VanCode { get; set; }
        public string? VanName { get; set; }
        public string? VehiclePlateNo { get; set; }
        public int? DriverUserId { get; set; }
        public int WarehouseId { get; set; }
        public int? RouteId { get; set; }
        public int BranchId { get; set; }
        public int UserIdAdd { get; set; }
        public string? DriverName { get; set; }
        public string? WarehouseName { get; set; }
        public string? RouteName { get; set; }
        public string? BranchName { get; set; }
    }
}
