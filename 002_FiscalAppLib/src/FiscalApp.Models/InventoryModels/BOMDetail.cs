/*
 * Describes one numbered BOM line, whose SourceType says whether it points at an item or at
 * another BOM.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.InventoryModels
{
    public class BOMDetail
    {
        public int BOMId { get; set; }
        public int Id { get; set; }
        public int LineNo { get; set; }
        public List<ItemUnit> LineUnits { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// The Referenced fields and the RowItem fields are all nullable, so a line can fill only
        /// the set that matches its SourceType.
        /// </summary>
        public string? ReferencedBOMCode { get; set; }
        public int? ReferencedBOMId { get; set; }
        public string? ReferencedBOMName { get; set; }
        public bool RoundDownWhole { get; set; }
        public string? RowItemCode { get; set; }
        public int? RowItemId { get; set; }
        public string? RowItemName { get; set; }
        public BOMLineSourceType SourceType { get; set; }
        public string? UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
