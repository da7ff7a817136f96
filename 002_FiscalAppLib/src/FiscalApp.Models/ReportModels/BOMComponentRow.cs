/*
 * Holds one component line of a bill of materials: the parent BOM and product, line number,
 * component code and name, quantity in its unit and as BaseQty, unit cost, source type and active
 * flag.
 */
namespace FiscalApp.Models.ReportModels
{
    public class BOMComponentRow
    {
        public decimal BaseQty { get; set; }
        public string? BOMCode { get; set; }
        public int BOMId { get; set; }
        public string? BOMName { get; set; }
        public decimal BOMQty { get; set; }
        public string? BOMUnitCode { get; set; }
        public string? ComponentCode { get; set; }
        public string? ComponentName { get; set; }
        public bool IsActive { get; set; }
        public int LineNo { get; set; }
        public string? ProductName { get; set; }
        public decimal Qty { get; set; }
        public int SourceType { get; set; }
        public string? UnitCode { get; set; }
        public decimal UnitCost { get; set; }
    }
}
