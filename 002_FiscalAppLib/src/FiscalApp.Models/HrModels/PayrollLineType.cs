namespace FiscalApp.Models.HrModels
{
    public enum PayrollLineType
    {
        Deduction = 1,
        Earning,
        EmployeeContribution,
        EmployerContribution,
    }
}
