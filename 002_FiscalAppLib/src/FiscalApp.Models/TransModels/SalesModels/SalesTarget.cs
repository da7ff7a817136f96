/*
 * One target row holding net-sales and gross-profit targets for a month and year, keyed by the
 * plain ints TargetType and RefId.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class SalesTarget
    {
        public decimal GrossProfitTarget { get; set; }
        public int Id { get; set; }
        public decimal NetSalesTarget { get; set; }
        public int RefId { get; set; }
        public int TargetMonth { get; set; }
        public int TargetType { get; set; }
        public int TargetYear { get; set; }
        public int? UserIdModify { get; set; }
    }
}
