/*
 * A payroll run for one branch and month: status, voucher number, period bounds and posting date,
 * the employees and the salary payments made against it, and run totals. Both lists start empty.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollRun
    {
        public bool AbsenceFromAttendance { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public int EmployeeCount { get; set; }
        public List<PayrollEmployee> Employees { get; set; } = new();
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public bool OvertimeFromAttendance { get; set; }
        public List<SalaryPayment> Payments { get; set; } = new();
        public string? Note { get; set; }
        public decimal TotalEarnings { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalEmployeeContribution { get; set; }
        public decimal TotalEmployerContribution { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalPaid { get; set; }
        /// <summary>
        /// PeriodStart and PeriodEnd are stored apart from PeriodMonth and PeriodYear; PeriodName
        /// reads only the month and year.
        /// </summary>
        public DateTime PeriodEnd { get; set; }
        public int PeriodMonth { get; set; }
        /// <summary>
        /// Same rule as the register row: months 1 to 12 give the month name and year in the
        /// invariant culture, other months an empty string.
        /// </summary>
        public string PeriodName => PeriodMonth is >= 1 and <= 12 ? new DateTime(PeriodYear, PeriodMonth, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
        public DateTime PeriodStart { get; set; }
        public int PeriodYear { get; set; }
        public DateTime PostingDate { get; set; }
        public PayrollRunStatus Status { get; set; }
    }
}
