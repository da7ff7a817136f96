/*
 * Selects an attendance sheet by date range, optionally narrowed by branch, department or
 * employee.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceSheetFilter
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int? BranchId { get; set; }
        public int? DepartmentId { get; set; }
        public int? EmployeeId { get; set; }
    }
}
