/*
 * Holds an employee's code, name, contact details, note, type, salesman and active flags, and the
 * ids of the users who added and last changed the record.
 */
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
        /// <summary>
        /// Maps each known EmployeeType to its label, with PackingStaff getting a spaced label; any
        /// other value falls back to the enum name from ToString.
        /// </summary>
        public static string TypeText(EmployeeType type) => type switch
        {
            EmployeeType.General => "General",
            EmployeeType.Sales => "Sales",
            EmployeeType.Production => "Production",
            EmployeeType.PackingStaff => "Packing staff",
            _ => type.ToString()
        };
        public string Code { get; set; }
        public string PhoneNo { get; set; }
        public string Note { get; set; }
        public int? UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
    }
}
