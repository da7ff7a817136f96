using FiscalApp.Models.DocumentModels;

namespace FiscalApp.Lib.Services
{
    /// <summary>
    /// utcNow is passed in rather than read inside, so the caller fixes the send time.
    /// </summary>
    public interface IDocumentAlertEmailService
    {
        /// <summary>Renders and sends one alert setting's mail; returns the sent email text.</summary>
        Task<string> SendAsync(DocumentAlertSetting setting, DateTime utcNow);
    }
}
