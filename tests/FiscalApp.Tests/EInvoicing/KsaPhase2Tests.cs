/*
 * Posts invoices for the Saudi company while its settings point at a local EGS gateway started by
 * EInvoiceApi, which records each request it gets. Phase2Async onboards a device and saves the
 * settings, Dispatch builds the services against that gateway, and each posted invoice's record
 * shows the outcome. The tests cover clearing, the guard before sending, the resend of a rejected
 * invoice, and a chain held up by an unsent document.
 */
using EInvoiceStandIn;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // ZATCA Phase 2 through the company's EGS gateway (stubs/EInvoiceStandIn on 127.0.0.1, the gateway URL in the settings).
    [Collection("ksa")]
    public class KsaPhase2Tests
    {
        private readonly SaudiCompanyFixture _t;
        public KsaPhase2Tests(SaudiCompanyFixture t) => _t = t;

        [Fact]
        public async Task A_B2B_invoice_is_cleared_with_ZATCA_s_UUID_hash_and_QR_and_the_connection_test_names_client_and_environment()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            await EInvoiceSetup.Phase2Async(ctx, api);
            var dispatch = EInvoiceSetup.Dispatch(ctx, api);

            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, dispatch, await EInvoiceSetup.SaudiBusinessAsync(ctx), EInvoiceSetup.Sar);

            var record = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            // The first document in the device's chain carries EgsGateway.FirstPih as its Pih.
            Assert.Equal((EInvoiceStatus.Cleared, EInvoiceRegime.KsaPhase2, EgsGateway.FirstPih), (record.Status, record.Regime, record.Pih));
            Assert.True(record.Icv > 0 && Guid.TryParse(record.Uuid, out _));
            var qr = EInvoiceSetup.Tlv(record.QrCode);
            // Tags 4 and 5 hold the total and VAT as in Phase 1; tag 6 is the record's hash.
            Assert.Equal(new[] { (4, "92.00"), (5, "12.00"), (6, record.Hash) }, qr.Where(f => f.Tag is 4 or 5 or 6));

            // A fresh provider on the same gateway clients runs the connection test against the
            // saved config.
            var test = await new KsaPhase2Provider(api.Clients, new KsaEgsRepository(ctx), new EInvoiceRecordRepository(ctx))
                .TestConnectionAsync(await dispatch.GetTenantConfigAsync());
            Assert.Contains($"\"{SaudiCompanyFixture.RegName}\"", test.Message);
            Assert.Null(test.Warning);
            // Phase2Async saved the Simulation environment, and the test finds the device's
            // certificate to be a Simulation one.
            Assert.StartsWith("Environment checked: the device's certificate is a Simulation one", test.EnvironmentNote);
        }

        [Fact]
        public async Task The_guard_refuses_a_B2B_invoice_whose_customer_lacks_a_VAT_number_and_address()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            await EInvoiceSetup.Phase2Async(ctx, api);
            var customer = await EInvoiceSetup.CustomerAsync(ctx, "Incomplete Co", EInvoiceSetup.SaudiArabia, c => c.eInvoiceType = (int)eInvoiceType.B2B);

            // The guard throws while posting, before any request, so api.Requests stays empty.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx, api), customer, EInvoiceSetup.Sar));

            Assert.StartsWith("Not ready for ZATCA Phase 2: This invoice is B2B", ex.Message);
            Assert.Contains("a valid VAT number", ex.Message);
            Assert.Contains("street, building number, district", ex.Message);
            Assert.Empty(api.Requests);
        }

        [Fact]
        public async Task A_submission_ZATCA_rejects_is_recorded_and_once_corrected_is_resent_with_its_counter_and_cleared()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            await EInvoiceSetup.Phase2Async(ctx, api);
            // Building number 12 is sent and the gateway rejects it; 1212 below clears.
            var customerId = await EInvoiceSetup.SaudiBusinessAsync(ctx, buildingNo: "12");
            var dispatch = EInvoiceSetup.Dispatch(ctx, api);

            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, dispatch, customerId, EInvoiceSetup.Sar);

            var rejected = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal(EInvoiceStatus.Rejected, rejected.Status);
            Assert.Contains("Rejected by ZATCA: BR-KSA-37", rejected.ResponseLog);
            var clients = new ClientRepository(ctx);
            var customer = await clients.GetByIdAsync(customerId);
            customer.BuildingNo = "1212";
            customer.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await clients.UpdateAsync(customer));

            // The resend keeps the counter given at the first attempt, and the gateway sees two
            // submissions.
            var result = await dispatch.ResendAndRecordAsync("Invoice", invoice.Id);

            var cleared = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((true, EInvoiceStatus.Cleared, rejected.Icv), (result.Success, cleared.Status, cleared.Icv));
            Assert.Equal(2, api.Requests.Count(r => r.EndsWith("/api/Invoice/ReportInvoiceSingle")));
        }

        [Fact]
        public async Task A_document_behind_an_unsettled_one_waits_with_its_counter_is_listed_for_retry_and_follows_it_in_the_chain()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            var customer = await EInvoiceSetup.SaudiBusinessAsync(ctx);
            // A gateway started and disposed at once, so the first invoice's send fails.
            var down = await EInvoiceApi.StartAsync();
            await EInvoiceSetup.Phase2Async(ctx, down);
            await down.DisposeAsync();
            var first = await EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx, down), customer, EInvoiceSetup.Sar);
            // Onboarding a device on the live gateway points the settings at it; the first invoice
            // stays unsent.
            await EInvoiceSetup.Phase2Async(ctx, api);
            var dispatch = EInvoiceSetup.Dispatch(ctx, api);

            var second = await EInvoiceSetup.InvoiceAsync(ctx, dispatch, customer, EInvoiceSetup.Sar);

            var (unsent, waiting) = (await EInvoiceSetup.RecordAsync(ctx, "Invoice", first.Id), await EInvoiceSetup.RecordAsync(ctx, "Invoice", second.Id));
            // The second invoice is not sent: it fails with the next counter and a log naming the
            // pending document.
            Assert.Equal((EInvoiceStatus.Failed, EInvoiceStatus.Failed, unsent.Icv + 1), (unsent.Status, waiting.Status, waiting.Icv));
            Assert.StartsWith($"Waiting for the pending document {first.FullVchNo}", waiting.ResponseLog);
            // Only the second invoice is on the retry list.
            Assert.Equal(new List<(string, int)> { ("Invoice", second.Id) }, await new KsaEgsRepository(ctx).GetRetryListAsync());

            // Resending in chain order clears both, and the second's Pih is the first's hash.
            Assert.True((await dispatch.ResendAndRecordAsync("Invoice", first.Id)).Success);
            Assert.True((await dispatch.ResendAndRecordAsync("Invoice", second.Id)).Success);
            var (head, next) = (await EInvoiceSetup.RecordAsync(ctx, "Invoice", first.Id), await EInvoiceSetup.RecordAsync(ctx, "Invoice", second.Id));
            Assert.Equal((EInvoiceStatus.Cleared, EInvoiceStatus.Cleared, head.Hash), (head.Status, next.Status, next.Pih));
        }
    }
}
