/*
 * Summarises one bill of materials for a list: its code, name, type and product, output quantity
 * and unit, line and sub-BOM counts, material cost and active flag.
 */
namespace FiscalApp.Models.ReportModels
{
    public class BOMListRow
    {
        public int BOMType { get; set; }
        public string? Code { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public int LineCount { get; set; }
        public decimal MaterialCost { get; set; }
        public string? Name { get; set; }
        public string? ProductCode { get; set; }
        public string? ProductName { get; set; }
        public decimal Qty { get; set; }
        public int SubBOMCount { get; set; }
        public string? UnitCode { get; set; }
    }
}
