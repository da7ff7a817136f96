using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.PeriodSummaryRepo
{
    /// <summary>Reads behind Sales &amp; Purchase Summary controls. Read-only; nothing here posts.</summary>
    public interface IPeriodSummaryRepository
    {
        /// <summary>Summary table with the selected period grouping.</summary>
        Task<List<PeriodSummaryRow>> GetSummaryAsync(PeriodSummaryFilter filter, List<int> branchIds);

        /// <summary>One row per month in the window (zero-filled).</summary>
        Task<List<PeriodTrendRow>> GetTrendAsync(PeriodSummaryFilter filter, List<int> branchIds);

        /// <summary>Day Book: every document and every receipt/payment dated in the window.</summary>
        Task<List<DayBookRow>> GetDayBookAsync(PeriodSummaryFilter filter, List<int> branchIds);
    }
}
