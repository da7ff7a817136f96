/*
 * Bundles an employee's master data with the HR record and pay: the current pay lines with their
 * effective-from date, and the pay history. Pay and PayHistory have no initializer, so both are
 * null until assigned.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.HrModels
{
    public class EmployeeHrFile
    {
        public string? Code { get; set; }
        public string? Email { get; set; }
        public int EmployeeId { get; set; }
        public EmployeeType EmployeeType { get; set; }
        public EmployeeHr Hr { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public List<EmployeePayLine> Pay { get; set; }
        public DateTime PayEffectiveFrom { get; set; }
        public List<EmployeePayLine> PayHistory { get; set; }
        public string? PhoneNo { get; set; }
    }
}
