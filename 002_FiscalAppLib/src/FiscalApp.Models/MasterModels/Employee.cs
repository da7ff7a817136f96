using FiscalApp.Models;

namespace FiscalApp.Models.MasterModels
{
    public class Employee
    {
        public string? Email { get; set; }
        public EmployeeType EmployeeType { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsSalesMan { get; set; }
        public string Name { get; set; }
        // TODO method TypeText: STRINGY:x2 | global::FiscalApp.Models.EmployeeType
    }
}
