using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Services
{
    /// <summary>
    /// utcNow is passed in rather than read inside, so the caller fixes the send time.
    /// </summary>
    public interface IAnalysisSummaryEmailService
    {
        /// <summary>Renders and sends one schedule's report; returns the text of the email sent.</summary>
        Task<string> SendAsync(AnalysisEmailSchedule schedule, DateTime utcNow);
    }
}
