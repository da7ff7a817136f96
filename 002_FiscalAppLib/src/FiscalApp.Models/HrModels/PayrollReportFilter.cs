/*
 * Bounds a payroll report by branch and a from and to month-year pair.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollReportFilter
    {
        public int BranchId { get; set; }
        public int FromMonth { get; set; }
        public int FromYear { get; set; }
        public int ToMonth { get; set; }
        public int ToYear { get; set; }
    }
}
