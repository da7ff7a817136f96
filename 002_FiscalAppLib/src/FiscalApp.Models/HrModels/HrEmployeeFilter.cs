/*
 * Filters the HR employee list by branch, department, search text, payroll membership, and whether
 * leavers appear.
 */
namespace FiscalApp.Models.HrModels
{
    public class HrEmployeeFilter
    {
        public int BranchId { get; set; }
        public int DepartmentId { get; set; }
        public bool IncludeLeft { get; set; }
        public bool PayrollOnly { get; set; }
        public string? Search { get; set; }
    }
}
