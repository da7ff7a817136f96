namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentAlertFrequency
    {
        Daily = 1,
        Weekly,
    }
}
