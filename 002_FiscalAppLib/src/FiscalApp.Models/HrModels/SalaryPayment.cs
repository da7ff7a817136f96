/*
 * A salary payment against one payroll run: payment account, branch, date, amount, reference and
 * voucher number, status with any cancel reason, and per-employee detail lines. EmployeeCount is
 * stored apart from Lines, so nothing here ties it to the line count.
 */
namespace FiscalApp.Models.HrModels
{
    public class SalaryPayment
    {
        public int AccId { get; set; }
        public string? AccName { get; set; }
        public decimal Amount { get; set; }
        public int BranchId { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public int EmployeeCount { get; set; }
        public string? CancelReason { get; set; }
        public List<SalaryPaymentDetail> Lines { get; set; } = new();
        public string? Note { get; set; }
        public DateTime PaymentDate { get; set; }
        public string? RefNumber { get; set; }
        public int RunId { get; set; }
        public SalaryPaymentStatus Status { get; set; }
    }
}
