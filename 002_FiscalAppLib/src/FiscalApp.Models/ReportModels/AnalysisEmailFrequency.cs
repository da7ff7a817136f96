/*
 * Gives how often a scheduled analysis email is sent.
 */
namespace FiscalApp.Models.ReportModels
{
    // TblAnalysisEmailSchedule.Frequency
    public enum AnalysisEmailFrequency
    {
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
    }
}
