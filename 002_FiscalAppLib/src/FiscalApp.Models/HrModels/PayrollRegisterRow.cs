/*
 * One employee's row in a payroll register across runs: run id and voucher number, branch, period,
 * identity and social insurance data, insurable wage, day counts and the money totals.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollRegisterRow
    {
        public string BranchName { get; set; }
        public decimal Deductions { get; set; }
        public decimal Earnings { get; set; }
        public string EmployeeCode { get; set; }
        public decimal EmployeeContribution { get; set; }
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public decimal EmployerContribution { get; set; }
        public string FullVchNo { get; set; }
        public string IdNumber { get; set; }
        public decimal InsurableWage { get; set; }
        public decimal Net { get; set; }
        public decimal Paid { get; set; }
        public decimal PaidDays { get; set; }
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public int RunId { get; set; }
        /// <summary>
        /// Months 1 to 12 format as the English month name and four-digit year through the
        /// invariant culture, so month 3 gives "March" followed by the year; any other month gives
        /// an empty string instead of throwing, though a PeriodYear outside 1 to 9999 still makes
        /// the DateTime constructor throw.
        /// </summary>
        public string PeriodName => PeriodMonth is >= 1 and <= 12 ? new DateTime(PeriodYear, PeriodMonth, 1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
        public string SocialInsuranceNo { get; set; }
        public SocialInsuranceScheme SocialInsuranceScheme { get; set; }
        public decimal UnpaidDays { get; set; }
    }
}
