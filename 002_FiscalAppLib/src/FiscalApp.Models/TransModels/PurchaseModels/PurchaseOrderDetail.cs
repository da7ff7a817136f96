using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class PurchaseOrderDetail
    {
        public List<ItemUnit> AvailableUnits { get; set; }
        public List<BillDetail> Billed { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public long PurchaseOrderId { get; set; }
        public decimal Qty { get; set; }
        public List<GoodsReceiptDetail> Received { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
    }
}
