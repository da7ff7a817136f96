/*
 * Models a van's working day as a session that is opened and closed with a GPS location and user,
 * is closed with the cash collected and an optional note, and can be reopened with a reason.
 */
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos;

public interface IVanDaySessionRepository
{
    /// <summary>
    /// The result is null when the van has no active session.
    /// </summary>
    Task<VanDaySession?>   GetActiveSessionAsync(int vanId);
    Task<VanDaySession>    OpenSessionAsync(int vanId, GpsLocation location, int userId);
    Task<bool>             CloseSessionAsync(int sessionId, GpsLocation location, decimal cashCollected, string? note, int userId);
    Task<bool>             ReopenSessionAsync(int sessionId, string reason, int userId);
    Task<VanDailyReport?>  GetDailyReportAsync(int sessionId);
    Task<IEnumerable<VanDaySession>> GetByVanIdAsync(int vanId);
}
