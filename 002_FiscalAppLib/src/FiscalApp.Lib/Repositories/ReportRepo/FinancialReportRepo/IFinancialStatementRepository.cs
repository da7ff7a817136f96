using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo
{
    /// <summary>
    /// Financial statement report family. The existing IFinancialReportRepository is
    /// left untouched.
    /// </summary>
    public interface IFinancialStatementRepository
    {
        /// <summary>Profit and loss statement.</summary>
        Task<FinancialStatementResult> GetProfitAndLossAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>Balance sheet.</summary>
        Task<FinancialStatementResult> GetBalanceSheetAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>One row per transaction of the selected accounts.</summary>
        Task<List<AccountTransactionRow>> GetAccountTransactionsAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>Cash flow statement.</summary>
        Task<FinancialStatementResult> GetCashFlowAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>One row per account with its opening and period amounts.</summary>
        Task<List<TrialBalanceReportRow>> GetTrialBalanceAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>General ledger summary per account group.</summary>
        Task<List<LedgerSummaryRow>> GetGeneralLedgerAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>Per-transaction debit/credit columns over a running balance.</summary>
        Task<List<AccountTransactionRow>> GetLedgerDetailsAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>Journal.</summary>
        Task<List<AccountTransactionRow>> GetJournalAsync(FinancialReportFilter filter, List<int> branchIds);

        /// <summary>Balances per account type.</summary>
        Task<List<AccountTypeSummaryRow>> GetAccountTypeSummaryAsync(FinancialReportFilter filter, List<int> branchIds);
    }
}
