using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo
{
    /// <summary>Reads backing the sales analysis dashboards and the sales target screens.
    /// It is multi-period analytics over documents, party balances and the stock ledger,
    /// so it sits outside the invoice repository.</summary>
    public interface IAnalysisRepository
    {
        /// <summary>KPI sums behind the overview cards.</summary>
        Task<AnalysisOverview> GetOverviewAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Dimension breakdown — net sales per bucket.</summary>
        Task<AnalysisBreakdown> GetBreakdownAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Pivot over the selected dimension.</summary>
        Task<AnalysisPivot> GetPivotAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Receivables analysis.</summary>
        Task<ReceivablesAnalysis> GetReceivablesAsync(ReceivablesRequest request, List<int> branchIds);

        /// <summary>ABC analysis per dimension member over two periods.</summary>
        Task<AbcAnalysis> GetAbcAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Retention analysis against a base year.</summary>
        Task<RetentionAnalysis> GetRetentionAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Profit analysis: sales against stock movement cost.</summary>
        Task<ProfitAnalysis> GetProfitAsync(AnalysisRequest request, List<int> branchIds);

        /// <summary>Purchase analysis.</summary>
        Task<PurchaseAnalysis> GetPurchasesAsync(PurchaseRequest request, List<int> branchIds);

        /// <summary>One row per calendar month with the saved target, the actual sales for
        /// the year and the percentage.</summary>
        Task<SalesTargetYear> GetTargetYearAsync(int year, SalesTargetType type, List<int> branchIds);

        /// <summary>Persist the target sheet.</summary>
        Task SaveTargetYearAsync(SalesTargetYear targets, int userId, List<int> branchIds);

        /// <summary>Actual sales per party for the period against the party's saved target,
        /// with the percentage.</summary>
        Task<TargetAchievement?> GetTargetAchievementAsync(TargetAchievementRequest request, List<int> branchIds);
    }
}
