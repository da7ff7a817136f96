using ExchangeRateStandIn;
using FiscalApp.Lib.Services;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    // The live rate comes from open.er-api.com; stubs/ExchangeRateStandIn answers for it on 127.0.0.1 and the
    // host's HttpClient reaches it there.
    public class ExchangeRateTests
    {
        [Fact]
        public async Task A_live_rate_is_read_from_the_api_once_an_hour_and_an_unknown_currency_gives_none()
        {
            await using var api = await ExchangeRateApi.StartAsync();
            var rates = new ExchangeRateService(api.CreateClient());

            Assert.Equal(3.6725m, await rates.GetLiveRateAsync("USD", "AED"));
            Assert.Equal(3.6725m, await rates.GetLiveRateAsync("USD", "AED"));
            Assert.Null(await rates.GetLiveRateAsync("USD", "XYZ"));
            Assert.Null(await rates.GetLiveRateAsync("XYZ", "AED"));

            // Four reads make three requests: the repeated USD-to-AED read makes none, while each
            // pair not yet read makes one, including the unknown XYZ on either side.
            Assert.Equal(new[] { "/v6/latest/USD", "/v6/latest/USD", "/v6/latest/XYZ" }, api.Requests);
        }
    }
}
