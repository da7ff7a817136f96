using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.InventoryModels
{
    public class BOMDetail
    {
        public int BOMId { get; set; }
        public int LineNo { get; set; }
        public List<ItemUnit> LineUnits { get; set; }
        public decimal Qty { get; set; }
        public int ReferencedBOMId { get; set; }
        public bool RoundDownWhole { get; set; }
        public int RowItemId { get; set; }
        public BOMLineSourceType SourceType { get; set; }
        public int UnitId { get; set; }
    }
}
