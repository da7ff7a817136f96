/*
 * Saves e-invoicing settings through PreferenceRepository on the Saudi company and reads them back
 * through the dispatch service's tenant config, which decrypts stored secrets with the same
 * Protector. The first test covers regime, gateway URL, key and EGS device; the second covers the
 * choice of UAE ASP.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // The company's e-invoicing settings as the settings page saves them, read back as the dispatch sees them.
    [Collection("ksa")]
    public class EInvoiceSettingsTests
    {
        private readonly SaudiCompanyFixture _t;
        public EInvoiceSettingsTests(SaudiCompanyFixture t) => _t = t;

        [Fact]
        public async Task The_regime_must_fit_the_country_and_the_gateway_device_and_key_are_kept_for_the_dispatch()
        {
            var ctx = _t.SignIn();
            var prefs = new PreferenceRepository(ctx);
            var (client, device) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

            // Regime 2 reads back as KsaPhase2 and fits this Saudi company; regime 3, which
            // UaeAsync uses, is refused here.
            await prefs.EnsureRegimeFitsCountryAsync(2);
            await Assert.ThrowsAsync<InvalidOperationException>(() => prefs.EnsureRegimeFitsCountryAsync(3));
            Assert.True(await prefs.SaveEInvoiceSettingsAsync(2, "https://egs.example.test/", EInvoiceSetup.Protector.Encrypt("device-key"), _t.Login.TenantAppUserId));
            // A null key keeps the stored one, so the config still decrypts device-key while the
            // URL changes.
            Assert.True(await prefs.SaveEInvoiceSettingsAsync(2, "https://egs2.example.test/", null, _t.Login.TenantAppUserId));
            // This device call is refused; the next, with GUID ids, is stored, its unique id
            // trimmed and environment value 7 read back as no environment.
            await Assert.ThrowsAsync<InvalidOperationException>(() => prefs.SaveEgsDeviceAsync("EGS-1", device, "EGS1", null, 1));
            Assert.True(await prefs.SaveEgsDeviceAsync(client, device, " EGS1-886431145 ", new DateTime(2026, 1, 1), 7));

            var config = await EInvoiceSetup.Dispatch(ctx).GetTenantConfigAsync();
            Assert.Equal((EInvoiceRegime.KsaPhase2, "https://egs2.example.test/", "device-key", client, device, "EGS1-886431145"),
                (config.Regime, config.GatewayUrl, config.GatewayApiKey, config.EgsClientUid, config.EgsDeviceUid, config.EgsComputerUniqueId));
            Assert.Equal((new DateTime(2026, 1, 1), (ZatcaEnvironment?)null, "SA", SaudiCompanyFixture.Vat),
                (config.ZatcaPhase2StartDate, config.ZatcaEnvironment, config.CountryCode, config.SellerVatNumber));
            Assert.True(ZatcaPhase2Rules.IsValidSaudiVat(config.SellerVatNumber));
        }

        [Fact]
        public async Task A_partner_ASP_needs_its_client_and_secret_while_Fenrezo_keeps_none()
        {
            var ctx = _t.SignIn();
            var prefs = new PreferenceRepository(ctx);

            // An unknown ASP code is refused, and so is zalraro without a secret.
            await Assert.ThrowsAsync<InvalidOperationException>(() => prefs.SaveUaeAspAsync("PEPPOLCO", 1, "client", null, null));
            await Assert.ThrowsAsync<InvalidOperationException>(() => prefs.SaveUaeAspAsync("zalraro", 1, "client-1", null, null));
            Assert.True(await prefs.SaveUaeAspAsync("zalraro", 1, "client-1", EInvoiceSetup.Protector.Encrypt("secret-1"), null));
            // Saving again without a secret keeps secret-1 while the environment and client id
            // change.
            Assert.True(await prefs.SaveUaeAspAsync("ZALRARO", 2, "client-2", null, null));
            var config = await EInvoiceSetup.Dispatch(ctx).GetTenantConfigAsync();
            Assert.Equal(("ZALRARO", 2, "client-2", "secret-1"), (config.UaeAspCode, config.UaeAspEnvironment, config.UaeAspClientId, config.UaeAspClientSecret));

            // FENREZO keeps no environment, client id or secret, so the ones sent are dropped and
            // the stored ones cleared.
            Assert.True(await prefs.SaveUaeAspAsync("FENREZO", 2, "client-2", EInvoiceSetup.Protector.Encrypt("secret-2"), null));
            config = await EInvoiceSetup.Dispatch(ctx).GetTenantConfigAsync();
            Assert.Equal(("FENREZO", (int?)null, (string?)null, (string?)null), (config.UaeAspCode, config.UaeAspEnvironment, config.UaeAspClientId, config.UaeAspClientSecret));
        }
    }
}
