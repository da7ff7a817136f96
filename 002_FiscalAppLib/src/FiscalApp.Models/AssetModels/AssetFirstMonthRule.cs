namespace FiscalApp.Models.AssetModels
{
    public enum AssetFirstMonthRule
    {
        CountFromStart = 1,
        FirstOfMonthAfterService,
        LumpInYearEnd,
        Prorated,
    }
}
