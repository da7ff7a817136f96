namespace FiscalApp.Models.InventoryModels
{
    public class InventoryRequestMaster
    {
        public List<InventoryRequestDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int RequestingBranchId { get; set; }
        public int RequestingWarehouseId { get; set; }
        public int TargetBranchId { get; set; }
        public int TargetWarehouseId { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
