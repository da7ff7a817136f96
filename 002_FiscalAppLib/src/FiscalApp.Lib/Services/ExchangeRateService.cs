/*
 * Fetches the conversion rate between two currency codes from a public exchange-rate endpoint and
 * keeps each successful result for one hour in a process-wide cache shared by every instance. A
 * non-success status, a missing target currency or any exception yields null and caches nothing,
 * so the next call retries.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace FiscalApp.Lib.Services;

public class ExchangeRateService : IExchangeRateService
{
    private readonly HttpClient _http;
    private static readonly ConcurrentDictionary<string, (decimal Rate, DateTime CachedAt)> _cache = new();
    private static readonly TimeSpan _cacheDuration = TimeSpan.FromHours(1);

    public ExchangeRateService(HttpClient http)
    {
        _http = http;
    }

    public async Task<decimal?> GetLiveRateAsync(string fromCurrencyCode, string toCurrencyCode)
    {
        var cacheKey = $"{fromCurrencyCode}_{toCurrencyCode}";

        // Keys use ordinal comparison, so "usd" and "USD" are cached separately. An expired entry
        // is not served, but it stays in the cache until a later success overwrites it.
        if (_cache.TryGetValue(cacheKey, out var cached) && (DateTime.UtcNow - cached.CachedAt) < _cacheDuration)
            return cached.Rate;

        try
        {
            var response = await _http.GetAsync($"https://open.er-api.com/v6/latest/{fromCurrencyCode}");
            if (!response.IsSuccessStatusCode)
                return null;

            var data = await response.Content.ReadFromJsonAsync<ExchangeRateApiResponse>();
            if (data?.Rates == null || !data.Rates.TryGetValue(toCurrencyCode, out var rate))
                return null;

            _cache[cacheKey] = (rate, DateTime.UtcNow);
            return rate;
        }
        catch
        {
            return null;
        }
    }

    private class ExchangeRateApiResponse
    {
        public Dictionary<string, decimal>? Rates { get; set; }
    }
}
