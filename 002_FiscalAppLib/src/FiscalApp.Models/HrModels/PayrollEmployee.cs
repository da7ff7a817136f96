/*
 * One employee's part of a payroll run: earning, deduction and contribution totals, net and paid
 * amounts, the day counts and overtime hours behind them, payment method and bank details, and the
 * detailed lines, which start as an empty list.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollEmployee
    {
        public decimal Deductions { get; set; }
        public string DepartmentName { get; set; }
        public string DesignationName { get; set; }
        public decimal Earnings { get; set; }
        public string? EmployeeCode { get; set; }
        public decimal EmployeeContribution { get; set; }
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public decimal EmployerContribution { get; set; }
        public string? Iban { get; set; }
        public string? BankRoutingCode { get; set; }
        public bool HasAttendanceCode { get; set; }
        public int Id { get; set; }
        public List<PayrollLine> Lines { get; set; } = new();
        /// <summary>
        /// Net and Paid are plain stored fields; nothing in this class derives them from the totals
        /// or keeps them in step.
        /// </summary>
        public decimal Net { get; set; }
        public string? Note { get; set; }
        public decimal Paid { get; set; }
        public decimal OvertimeHours { get; set; }
        public decimal PaidDays { get; set; }
        public SalaryPaymentMethod PaymentMethod { get; set; }
        public decimal PeriodDays { get; set; }
        public decimal RestDayOvertimeHours { get; set; }
        public decimal UnpaidDays { get; set; }
    }
}
