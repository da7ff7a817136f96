/*
 * First-month handling; CountFromStart is another name for LumpInYearEnd (2).
 */
namespace FiscalApp.Models.AssetModels
{
    public enum AssetFirstMonthRule
    {
        Prorated = 1,
        LumpInYearEnd = 2,
        CountFromStart = LumpInYearEnd,
        FirstOfMonthAfterService = 3,
    }
}
