/*
 * Declares the full cycle of a payroll run. A run is created and recalculated, its employees are
 * edited or removed, and it is approved, posted, cancelled or deleted. Salaries are paid and
 * payments can be cancelled. The run then yields payslips, export files and a register report.
 * Every member is bounded by the caller's branch list, and each call that changes data also takes
 * the acting user id. File outputs come back as PayrollFile values.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    public interface IPayrollRepository
    {
        // ----- Runs
        Task<List<PayrollRun>> GetRunsAsync(PayrollRunFilter filter, List<int> branchIds);
        Task<PayrollRun?> GetRunAsync(int id, List<int> branchIds);
        Task<int> CreateRunAsync(NewPayrollRunRequest request, int userId, List<int> branchIds);
        Task RecalculateRunAsync(int id, int userId, List<int> branchIds);
        Task UpdateEmployeeAsync(int runId, int payrollEmployeeId, PayrollEmployeeUpdate update, int userId, List<int> branchIds);
        Task RemoveEmployeeAsync(int runId, int payrollEmployeeId, int userId, List<int> branchIds);
        /// <summary>
        /// The approve flag decides which way this single call goes.
        /// </summary>
        Task ApproveAsync(int id, bool approve, int userId, List<int> branchIds);
        Task PostAsync(int id, int userId, List<int> branchIds);
        Task CancelAsync(int id, string reason, int userId, List<int> branchIds);
        Task DeleteAsync(int id, int userId, List<int> branchIds);

        // ----- Payments
        Task<int> PayAsync(SalaryPayment payment, int userId, List<int> branchIds);
        Task CancelPaymentAsync(int paymentId, string reason, int userId, List<int> branchIds);

        // ----- Documents
        Task<List<PayslipDocument>> GetPayslipsAsync(int runId, int? payrollEmployeeId, List<int> branchIds);
        Task<PayrollFile> BuildWpsFileAsync(int runId, WpsFileRequest request, List<int> branchIds);
        Task<PayrollFile> BuildBankSheetAsync(int runId, List<int> branchIds);

        // ----- Reports
        Task<List<PayrollRegisterRow>> GetRegisterAsync(PayrollReportFilter filter, List<int> branchIds);
        Task<PayrollFile> BuildRegisterExcelAsync(PayrollReportFilter filter, List<int> branchIds);
    }
}
