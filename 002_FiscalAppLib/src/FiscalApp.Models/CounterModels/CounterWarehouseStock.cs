/*
 * Stock of one item in one warehouse of one branch, each given by id and optional name, as Qty and
 * PackingQty.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterWarehouseStock
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
        public decimal Qty { get; set; }
        public decimal PackingQty { get; set; }
    }
}
