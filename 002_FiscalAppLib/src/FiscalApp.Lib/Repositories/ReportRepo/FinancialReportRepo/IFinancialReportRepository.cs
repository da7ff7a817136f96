using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo
{
    /// <summary>
    /// Branch and project filters are nullable ints. The basic trial balance and the balance sheet
    /// take one as-of date, and the other reports take a from/to range.
    /// </summary>
    public interface IFinancialReportRepository
    {
        /// <summary>Trial balance for an as-of date per postable account.</summary>
        Task<IEnumerable<TrialBalanceRowBasic>> GetTrialBalanceBasicAsync(DateTime asOfDate, int? branchId);

        /// <summary>Full trial balance over a period: opening, debit, credit and closing.</summary>
        Task<List<TrialBalanceRow>> GetTrialBalanceAsync(DateTime fromDate, DateTime toDate, int? branchId, int? projectId);

        /// <summary>Exports the trial balance to Excel.</summary>
        Task<byte[]> ExportTrialBalanceToExcelAsync(DateTime fromDate, DateTime toDate, int? branchId, int? projectId);

        /// <summary>Income statement for a period.</summary>
        Task<IncomeStatementResult> GetIncomeStatementAsync(DateTime fromDate, DateTime toDate, int? branchId);

        /// <summary>Balance sheet as of a date.</summary>
        Task<BalanceSheetResult> GetBalanceSheetAsync(DateTime asOfDate, int? branchId);
    }
}
