/*
 * Declares storage for document types, owner documents, expiry alerts and the alert email
 * settings. Type calls take only a user id, while record calls also take branch ids.
 * GetAlertsForEmailAsync takes neither and is keyed only by the date passed in. Renewing returns
 * an int, just as saving does.
 */
using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;

namespace FiscalApp.Lib.Repositories.DocumentRepo
{
    public interface IDocumentRecordRepository
    {
        Task<List<DocumentType>> GetTypesAsync(DocumentOwnerType? appliesTo, bool activeOnly);
        Task<int> SaveTypeAsync(DocumentType type, int userId);
        Task DeleteTypeAsync(int id, int userId);

        /// <summary>
        /// ownerId is nullable, so a call may name only the owner type, and includeInactive chooses
        /// whether inactive records are left in.
        /// </summary>
        Task<List<DocumentRecord>> GetRecordsAsync(DocumentOwnerType ownerType, int? ownerId, bool includeInactive, int userId, List<int> branchIds);
        Task<DocumentRecord?> GetRecordAsync(int id, int userId, List<int> branchIds);
        Task<int> SaveRecordAsync(DocumentRecord record, int userId, List<int> branchIds);
        Task<int> RenewAsync(int id, DocumentRenewRequest request, int userId, List<int> branchIds);
        Task CancelAsync(int id, int userId, List<int> branchIds);
        Task DeleteAsync(int id, int userId, List<int> branchIds);

        Task<List<DocumentExpiryRow>> GetExpiringAsync(DocumentExpiryFilter filter, int userId, List<int> branchIds);
        Task<int> GetAlertCountAsync(int userId, List<int> branchIds);
        Task<List<DocumentExpiryRow>> GetAlertsForEmailAsync(DateTime today);
        Task<List<DocumentExpiryRow>> GetAlertsForMonitorAsync(List<int> branchIds);

        Task<DocumentAlertSetting> GetAlertSettingAsync();
        Task SaveAlertSettingAsync(DocumentAlertSetting setting, int userId);

        /// <summary>
        /// Pairs with SetAlertEmailResultAsync. The bool tells the caller how the claim turned out,
        /// using the previous last-sent value and the current UTC time. The result call afterwards
        /// stores a sent time, an error text, or both as given.
        /// </summary>
        Task<bool> ClaimAlertEmailAsync(DateTime? previousLastSentAt, DateTime utcNow);
        Task SetAlertEmailResultAsync(DateTime? lastSentAt, string? error);
    }
}
