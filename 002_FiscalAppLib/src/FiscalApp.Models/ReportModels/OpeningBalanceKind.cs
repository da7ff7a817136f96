namespace FiscalApp.Models.ReportModels
{
    public enum OpeningBalanceKind
    {
        PayablesOpening = 1,
    }
}
