/*
 * Chooses the comparison period; PreviousPeriod is an alias sharing value 1.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum AnalysisCompareMode
    {
        None = 0,
        SamePeriodBefore = 1,
        PreviousPeriod = SamePeriodBefore,
        SameMonthLastYear = 2,
    }
}
