/*
 * Employee kinds; Employee and ProductionStaff are aliases that share the values of General and
 * Production.
 */
namespace FiscalApp.Models
{
    // TblEmployee.EmployeeType
    public enum EmployeeType
    {
        General = 1,
        Employee = General,
        Sales = 2,
        Production = 3,
        ProductionStaff = Production,
        PackingStaff = 4,
    }
}
