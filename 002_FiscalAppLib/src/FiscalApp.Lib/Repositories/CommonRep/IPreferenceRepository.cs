using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface IPreferenceRepository
    {
        /// <summary>
        /// Takes no id; there is one preference record to read and update.
        /// </summary>
        Task<Preference> GetAsync();
        /// <summary>
        /// Whole-model write. The e-invoicing, EGS device and UAE ASP settings each have their own
        /// save method.
        /// </summary>
        Task<bool> UpdateAsync(Preference model);
        /// <summary>
        /// Same contract as IMasterRepository.ValidateAndOptimizeModelAsync, applied to the single
        /// Preference record.
        /// </summary>
        Task<bool> ValidateAndOptimizeModelAsync(Preference model);
        /// <summary>Saves the tenant's e-invoicing regime + ZATCA config (GetstEInvoiceSettings / SetstEInvoiceSettings).</summary>
        Task<bool> SaveEInvoiceSettingsAsync(int regime, string? gatewayUrl, string? apiKeyEncrypted, int userId);

        /// <summary>Throws FriendlyException if <paramref name="regime"/> is not allowed for the tenant's registered Country.</summary>
        Task EnsureRegimeFitsCountryAsync(int regime);
        /// <summary>Saves the Saudi EGS device identity + phase cut-over (GetstEInvoiceEgsSettings/SetstEInvoiceEgsSettings).</summary>
        Task<bool> SaveEgsDeviceAsync(string? clientUid, string? deviceUid, string? computerUniqueId,
            DateTime? phase2StartDate, int? environment);
        /// <summary>Saves the UAE ASP connection (SetstEInvoiceUaeSettings).</summary>
        Task<bool> SaveUaeAspAsync(string? aspCode, int? environment, string? clientId,
            string? clientSecretEncrypted, DateTime? startDate);
        /// <summary>Resource setting for the request user's language — Arabic resources when LNGType = 3.</summary>
        Task<bool> IsArabicForUserAsync(int? userId);
    }
}
