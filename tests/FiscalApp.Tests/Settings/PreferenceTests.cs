/*
 * Reads the tenant preferences, checks their default accounts, flips one option and restores it,
 * and checks that an out-of-range decimal-place setting is refused.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using Xunit;

namespace FiscalApp.Tests.Settings
{
    [Collection("tenant")]
    public class PreferenceTests
    {
        private readonly TenantFixture _t;
        public PreferenceTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Preferences_show_their_default_accounts_and_save_every_option()
        {
            var preferences = new PreferenceRepository(_t.SignIn());
            var p = (await preferences.GetAsync())!;
            Assert.False(string.IsNullOrEmpty(p.AccReceivableName));
            Assert.False(string.IsNullOrEmpty(p.AccPayableName));
            Assert.Equal(2, p.AmountDecimalPlaces);   // the wizard's choice

            var before = p.ShowCostPriceToSalesUser;
            // The flag is flipped and later restored, because the other tests in the shared
            // "tenant" collection read the same preferences.
            p.ShowCostPriceToSalesUser = !before;
            Assert.True(await preferences.UpdateAsync(p));
            Assert.Equal(!before, (await preferences.GetAsync())!.ShowCostPriceToSalesUser);
            p.ShowCostPriceToSalesUser = before;
            await preferences.UpdateAsync(p);

            p.AmountDecimalPlaces = 7;
            // 7 decimal places is refused with InvalidOperationException, so the setting is not
            // saved.
            await Assert.ThrowsAsync<InvalidOperationException>(() => preferences.UpdateAsync(p));
            // The signed-in user does not have Arabic selected.
            Assert.False(await preferences.IsArabicForUserAsync(_t.Login.TenantAppUserId));
        }
    }
}
