/*
 * One row of the HR employee list: identity, active and payroll flags, whether an HR file exists,
 * branch, department, designation and nationality names as display text, join and leave dates,
 * monthly gross pay, and the next document expiry date.
 */
namespace FiscalApp.Models.HrModels
{
    public class HrEmployeeListItem
    {
        public int EmployeeId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public bool IsActive { get; set; }
        public bool HasHrFile { get; set; }
        public bool InPayroll { get; set; }
        public string? BranchName { get; set; }
        public string? DepartmentName { get; set; }
        public string? DesignationName { get; set; }
        public string? NationalityName { get; set; }
        public DateTime? JoinDate { get; set; }
        public DateTime? LeftDate { get; set; }
        public decimal MonthlyGross { get; set; }
        public DateTime? NextExpiryDate { get; set; }
    }
}
