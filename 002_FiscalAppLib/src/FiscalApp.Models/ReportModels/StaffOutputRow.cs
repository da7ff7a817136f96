/*
 * Production output per staff member and item: runs, quantity and cost, with the item's base unit.
 * StaffId is nullable while StaffName is not.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StaffOutputRow
    {
        public string? BaseUnitCode { get; set; }
        public decimal Cost { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal Qty { get; set; }
        public int Runs { get; set; }
        public int? StaffId { get; set; }
        public string StaffName { get; set; }
    }
}
