/*
 * Everything a payslip shows: employee identity and placement, the period with English and Arabic
 * names, pay date, period, paid and unpaid days, overtime hours, earning and deduction detail
 * lines with their totals, employer contribution, net pay, and bank and payment method details.
 * Values are kept ready for display, such as PaymentMethodName as text rather than the enum.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayslipDocument
    {
        public string? BankName { get; set; }
        public string BranchName { get; set; }
        public string CurrencyCode { get; set; }
        public string DepartmentName { get; set; }
        public string DesignationName { get; set; }
        /// <summary>
        /// Starts empty; each line carries its earning and deduction amounts as text.
        /// </summary>
        public List<PayslipLine> Details { get; set; } = new();
        public string? EmployeeCode { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeeRegionalName { get; set; }
        public decimal EmployerContribution { get; set; }
        public string FullVchNo { get; set; }
        public string? Iban { get; set; }
        public string IdNumber { get; set; }
        public DateTime? JoinDate { get; set; }
        public string NationalityName { get; set; }
        public decimal NetPay { get; set; }
        public string Note { get; set; }
        public decimal OvertimeHours { get; set; }
        public decimal PaidDays { get; set; }
        public DateTime PayDate { get; set; }
        public string PaymentMethodName { get; set; }
        public decimal PeriodDays { get; set; }
        public DateTime PeriodEnd { get; set; }
        public string PeriodName { get; set; }
        public string PeriodNameAr { get; set; }
        public DateTime PeriodStart { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalEarnings { get; set; }
        public decimal UnpaidDays { get; set; }
    }
}
