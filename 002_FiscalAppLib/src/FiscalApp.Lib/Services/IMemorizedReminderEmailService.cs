using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Services
{
    /// <summary>
    /// utcNow is passed in rather than read inside, so the caller fixes the send time.
    /// </summary>
    public interface IMemorizedReminderEmailService
    {
        /// <summary>Renders and sends one reminder's email.</summary>
        Task<string> SendAsync(MemorizedReminderSetting setting, DateTime utcNow);
    }
}
