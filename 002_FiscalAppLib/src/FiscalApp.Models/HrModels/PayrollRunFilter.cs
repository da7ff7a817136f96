/*
 * Lists payroll runs for a branch and year.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollRunFilter
    {
        public int BranchId { get; set; }
        public int Year { get; set; }
    }
}
