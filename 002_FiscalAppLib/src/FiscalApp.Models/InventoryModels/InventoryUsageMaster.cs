namespace FiscalApp.Models.InventoryModels
{
    public class InventoryUsageMaster
    {
        public int AccId { get; set; }
        public int BranchId { get; set; }
        public List<InventoryUsageDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int Reason { get; set; }
        public InventoryUsageStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public int WarehouseId { get; set; }
    }
}
