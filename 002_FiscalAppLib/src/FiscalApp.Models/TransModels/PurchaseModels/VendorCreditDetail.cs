using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class VendorCreditDetail
    {
        public int Id { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int SourceBillDetailId { get; set; }
    }
}
