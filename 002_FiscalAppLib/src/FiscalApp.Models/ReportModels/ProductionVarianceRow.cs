/*
 * One material line of a production run, comparing the actual quantity with the BOM quantity,
 * along with the run's voucher, product and staff.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProductionVarianceRow
    {
        public decimal ActualQty { get; set; }
        public decimal BOMQty { get; set; }
        public int BuildAssemblyId { get; set; }
        public decimal Cost { get; set; }
        public string FullVchNo { get; set; }
        public string? MaterialCode { get; set; }
        public int MaterialId { get; set; }
        public string? MaterialName { get; set; }
        public string? ProductName { get; set; }
        public string StaffName { get; set; }
        public string? UnitCode { get; set; }
        public decimal VarianceCost { get; set; }
        /// <summary>
        /// VariancePercent is nullable while VarianceQty and VarianceCost are not, so a row can
        /// carry a quantity variance with no percentage.
        /// </summary>
        public decimal? VariancePercent { get; set; }
        public decimal VarianceQty { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
