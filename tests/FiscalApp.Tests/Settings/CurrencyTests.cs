/*
 * Checks the rules of the tenant currency table. There is exactly one base row, at rate 1. Added
 * currencies never become base, and each currency appears only once. The base row can be neither
 * updated nor deleted.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.Settings
{
    [Collection("tenant")]
    public class CurrencyTests
    {
        private readonly TenantFixture _t;
        public CurrencyTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_foreign_currency_is_added_at_a_rate_while_the_base_stays_at_one()
        {
            var ctx = _t.SignIn();
            var nzd = (await new CurrencyRepository(ctx).GetActiveAsync()).Single(c => c.Code == "NZD");
            var tenantCurrencies = new TenantCurrencyRepository(ctx);
            var baseRow = (await tenantCurrencies.GetAllAsync()).Single(c => c.IsBaseCurrency);
            Assert.Equal(("AED", 1m), (baseRow.CurrencyCode, baseRow.ExchangeRate));

            // IsBaseCurrency = true is requested but not kept: the saved NZD row is not base and
            // keeps its 2.15 rate.
            Assert.True(await tenantCurrencies.AddAsync(new TenantCurrency { CurrencyId = nzd.Id, ExchangeRate = 2.15m, IsBaseCurrency = true }));
            var added = (await tenantCurrencies.GetAllAsync()).Single(c => c.CurrencyCode == "NZD");
            Assert.Equal((false, 2.15m), (added.IsBaseCurrency, added.ExchangeRate));   // never a second base; its rate stays
            // A second row for a currency that is already added is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                tenantCurrencies.AddAsync(new TenantCurrency { CurrencyId = nzd.Id, ExchangeRate = 2.2m }));

            added.ExchangeRate = 2.2m;
            Assert.True(await tenantCurrencies.UpdateAsync(added));
            Assert.Equal(2.2m, (await tenantCurrencies.GetByIdAsync(added.Id))!.ExchangeRate);
            // The added currency also appears among the company profile's assigned currencies.
            Assert.Contains((await new TenantCompanyRepository(ctx).Get())!.AssignedCurrencies, c => c.Code == "NZD");
            baseRow.ExchangeRate = 3m;
            baseRow.IsBaseCurrency = false;   // the stored flag decides
            // ThrowsAsync<Exception> passes only for exactly System.Exception, not a subclass. The
            // update is refused even though the flag was cleared in memory.
            await Assert.ThrowsAsync<Exception>(() => tenantCurrencies.UpdateAsync(baseRow));
            await Assert.ThrowsAsync<InvalidOperationException>(() => tenantCurrencies.DeleteAsync(baseRow.Id));

            Assert.True(await tenantCurrencies.DeleteAsync(added.Id));
            // The refused update left the base rate at 1, not the 3 that was attempted.
            Assert.Equal(1m, (await tenantCurrencies.GetByIdAsync(baseRow.Id))!.ExchangeRate);
        }
    }
}
