using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class GoodsReceiptDetail
    {
        public int Id { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int SourcePurchaseOrderDetailId { get; set; }
    }
}
