/*
 * Holds a BOM header: the item and quantity it produces, unit, type, active flag, TotalCost and
 * audit fields, with lists of detail lines and expanded lines.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class BOMMaster
    {
        public BOMType BOMType { get; set; }
        /// <summary>
        /// BuildLines, Details and ExpandedLines have no initializer, so each is null until a
        /// caller assigns it.
        /// </summary>
        public List<BOMExpandedLine> BuildLines { get; set; }
        public string? Code { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Description { get; set; }
        public List<BOMDetail> Details { get; set; }
        public List<BOMExpandedLine> ExpandedLines { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string? ItemToProduceCode { get; set; }
        public int ItemToProduceId { get; set; }
        public string? ItemToProduceName { get; set; }
        public string? Name { get; set; }
        public decimal Qty { get; set; }
        public decimal TotalCost { get; set; }
        public string UnitCode { get; set; }
        public int UnitId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
    }
}
