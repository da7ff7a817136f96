using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.SalesModels
{
    public class EstimateDetail
    {
        public List<ItemUnit> AvailableUnits { get; set; }
        public decimal ConvertedQty { get; set; }
        public long? EstimateId { get; set; }
        public int? Id { get; set; }
        public int ItemId { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public Item? SelectedItem { get; set; }
        public TaxTemplate? SelectedTax { get; set; }
        public ItemUnit? SelectedUnit { get; set; }
        public int TaxId { get; set; }
    }
}
