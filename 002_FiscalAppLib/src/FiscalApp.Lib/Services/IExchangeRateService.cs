/*
 * Looks up a live rate between two currency codes. The result is nullable.
 */
namespace FiscalApp.Lib.Services
{
    public interface IExchangeRateService
    {
        Task<decimal?> GetLiveRateAsync(string fromCurrencyCode, string toCurrencyCode);
    }
}
