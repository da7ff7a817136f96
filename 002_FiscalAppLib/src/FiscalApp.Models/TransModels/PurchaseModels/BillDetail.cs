using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public class BillDetail
    {
        public List<ItemUnit> AvailableUnits { get; set; }
        public string BatchAllocations { get; set; }
        public long? BillId { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public int LineTaxAmount { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal PriceVarianceToAsset { get; set; }
        public decimal PriceVarianceToCogs { get; set; }
        public decimal Qty { get; set; }
        public List<VendorCreditDetail> ReturnedDetails { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int SourceGoodsReceiptDetailId { get; set; }
        public int SourcePurchaseOrderDetailId { get; set; }
        public int TaxId { get; set; }
        public int UnitId { get; set; }
    }
}
