using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class SalesOrderDetail
    {
        public List<ItemUnit> AvailableUnits { get; set; }
        public decimal ConvertedQtyToDirectInvoice { get; set; }
        public List<DeliveryNoteDetail> Delivered { get; set; }
        public int Id { get; set; }
        public List<InvoiceDetail> Invoiced { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public long SalesOrderId { get; set; }
        public Item? SelectedItem { get; set; }
        public TaxTemplate? SelectedTax { get; set; }
        public ItemUnit? SelectedUnit { get; set; }
        public int SourceEstimateDetailId { get; set; }
    }
}
