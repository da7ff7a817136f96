/*
 * The amount paid to one payroll employee within a salary payment.
 */
namespace FiscalApp.Models.HrModels
{
    public class SalaryPaymentDetail
    {
        public int PayrollEmployeeId { get; set; }
        public decimal Amount { get; set; }
    }
}
