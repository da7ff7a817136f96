using EInvoiceStandIn;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // The dispatch after a save or a resubmission: the tenant's regime picks the provider, and the result is recorded.
    [Collection("ksa")]
    public class DispatchTests
    {
        private readonly SaudiCompanyFixture _t;
        public DispatchTests(SaudiCompanyFixture t) => _t = t;

        [Fact]
        public async Task The_regime_picks_the_provider_and_a_document_dated_before_the_Phase_2_start_takes_Phase_1()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            Assert.True(await new PreferenceRepository(ctx).SaveEInvoiceSettingsAsync(0, null, null, _t.Login.TenantAppUserId));
            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx, api), await EInvoiceSetup.SaudiBusinessAsync(ctx), EInvoiceSetup.Sar);
            var none = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.None, EInvoiceRegime.None, null), (none.Status, none.Regime, none.QrCode));

            // The start date lies after today, so the invoice dated today still falls under Phase
            // 1 even though Phase 2 is now configured.
            await EInvoiceSetup.Phase2Async(ctx, api, DateTime.Today.AddDays(1));
            Assert.True(await EInvoiceSetup.Invoices(ctx, EInvoiceSetup.Dispatch(ctx, api)).ResubmitEInvoiceAsync(invoice.Id, _t.Login.TenantAppUserId));
            // a resend loads the stored date and totals, so it takes the same path
            Assert.True((await EInvoiceSetup.Dispatch(ctx, api).ResendAndRecordAsync("Invoice", invoice.Id)).Success);

            var record = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.Generated, EInvoiceRegime.KsaPhase1), (record.Status, record.Regime));
            Assert.Contains((4, "92.00"), EInvoiceSetup.Tlv(record.QrCode));
            Assert.Empty(api.Requests);
        }
    }
}
