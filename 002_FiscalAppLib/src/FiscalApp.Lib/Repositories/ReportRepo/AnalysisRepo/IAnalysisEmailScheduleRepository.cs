using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo
{
    /// <summary>Analysis-email schedules.</summary>
    public interface IAnalysisEmailScheduleRepository
    {
        /// <summary>
        /// Returns every schedule. GetDueAsync narrows the list to the ones to evaluate at a given
        /// time.
        /// </summary>
        Task<List<AnalysisEmailSchedule>> GetAllAsync();
        /// <summary>
        /// Can return null for an unknown id.
        /// </summary>
        Task<AnalysisEmailSchedule?> GetByIdAsync(int id);
        /// <summary>Insert or update; returns the id.</summary>
        Task<int> SaveAsync(AnalysisEmailSchedule schedule, int userId);
        /// <summary>False when there was no such row.</summary>
        Task<bool> DeleteAsync(int id);
        /// <summary>Active schedules to evaluate at <paramref name="utcNow"/>.</summary>
        Task<List<AnalysisEmailSchedule>> GetDueAsync(DateTime utcNow);
        /// <summary>Claims the schedule against the last_sent_at value read before sending.
        /// False when another host already claimed it.</summary>
        Task<bool> ClaimAsync(int id, DateTime? previousLastSentAt, DateTime utcNow);
        /// <summary>Outcome write-back of a scheduled send.</summary>
        Task SetResultAsync(int id, DateTime? lastSentAt, string? error);
        /// <summary>Outcome write-back of a manual send.</summary>
        Task SetManualResultAsync(int id, string? error);
    }
}
