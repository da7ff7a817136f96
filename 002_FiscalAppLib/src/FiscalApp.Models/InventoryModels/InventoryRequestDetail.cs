namespace FiscalApp.Models.InventoryModels
{
    public class InventoryRequestDetail
    {
        public int LineNo { get; set; }
        public int RequestId { get; set; }
        public int RequestedQty { get; set; }
    }
}
