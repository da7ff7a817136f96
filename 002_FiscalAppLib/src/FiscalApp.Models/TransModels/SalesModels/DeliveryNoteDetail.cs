using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class DeliveryNoteDetail
    {
        public List<ItemUnit> AvailableUnits { get; set; }
        public string BatchAllocations { get; set; }
        public long? DeliveryNoteId { get; set; }
        public int Id { get; set; }
        public List<InvoiceDetail> Invoiced { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public Item SelectedItem { get; set; }
        public TaxTemplate SelectedTax { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int SourceInvoiceDetailId { get; set; }
        public int SourceSalesOrderDetailId { get; set; }
        public int UnitId { get; set; }
    }
}
