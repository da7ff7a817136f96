namespace FiscalApp.Models.ReportModels
{
    public enum AnalysisCompareMode
    {
        None = 1,
        PreviousPeriod,
        SameMonthLastYear,
        SamePeriodBefore,
    }
}
