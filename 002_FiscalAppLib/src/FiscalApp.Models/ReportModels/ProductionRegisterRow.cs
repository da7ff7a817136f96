/*
 * One production voucher with its output item, BOM, warehouse and staff, the output quantity and
 * unit, and a numeric status with display text.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProductionRegisterRow
    {
        public string? BOMName { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal MaterialCost { get; set; }
        public decimal OutputQty { get; set; }
        public string? OutputUnitCode { get; set; }
        public string StaffName { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
        /// <summary>
        /// UnitCost is stored separately from MaterialCost and OutputQty; no property here divides
        /// one by the other.
        /// </summary>
        public decimal UnitCost { get; set; }
        public DateTime VchDateTime { get; set; }
        public string? WarehouseName { get; set; }
    }
}
