/*
 * Payroll line kinds 1 to 4: earning, deduction, employee contribution, employer contribution.
 */
namespace FiscalApp.Models.HrModels
{
    // TblPayrollLine.LineType
    public enum PayrollLineType
    {
        Earning = 1,
        Deduction = 2,
        EmployeeContribution = 3,
        EmployerContribution = 4,
    }
}
