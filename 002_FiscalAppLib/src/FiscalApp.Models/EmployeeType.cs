namespace FiscalApp.Models
{
    public enum EmployeeType
    {
        Employee = 1,
        General,
        PackingStaff,
        Production,
        ProductionStaff,
        Sales,
    }
}
