namespace FiscalApp.Models.ReportModels
{
    public enum AnalysisEmailFrequency
    {
        Daily = 1,
        Monthly,
        Weekly,
    }
}
