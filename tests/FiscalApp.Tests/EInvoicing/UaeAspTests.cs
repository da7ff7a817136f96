using Dapper;
using EInvoiceStandIn;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // UAE e-invoicing through the company's own ASP (ClearTax) on the partner route: the connector's fixed sandbox
    // address, reached through the host's HttpClient (stubs/EInvoiceStandIn), with the tenant's API client.
    [Collection("uae")]
    public class UaeAspTests
    {
        private readonly UaeCompanyFixture _t;
        public UaeAspTests(UaeCompanyFixture t) => _t = t;

        // The Client ID holds the TRN, or it doesn't and the seller's TRN is used for the submission and the status.
        [Theory]
        [InlineData(UaeCompanyFixture.Trn)]
        [InlineData("gulf-trading")]
        public async Task A_B2B_invoice_is_accepted_by_the_ASP_and_its_status_then_reads_delivered_to_the_buyer(string clientId)
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            var secret = Guid.NewGuid().ToString("N");
            api.ClearTax.AddAccount(secret, UaeCompanyFixture.Trn);
            api.Network.Register(EInvoiceSetup.BuyerEndpoint);
            await EInvoiceSetup.UaeAsync(ctx, "CLEARTAX", clientId, secret);
            var dispatch = EInvoiceSetup.Dispatch(ctx, api, _t.Master);

            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, dispatch, await EInvoiceSetup.UaeBusinessAsync(ctx), EInvoiceSetup.Aed);

            var accepted = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.Submitted, EInvoiceRegime.UaePeppol), (accepted.Status, accepted.Regime));
            Assert.True(Guid.TryParse(accepted.Uuid, out _));
            Assert.Contains("POST api-sandbox.mea.cleartax.com/einvoice/v1/documents/send?einvoice-type=SALES", api.Requests);

            var status = await dispatch.RefreshUaeStatusAsync("Invoice", invoice.Id);

            Assert.Equal((true, EInvoiceStatus.Delivered), (status.Success, (await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id)).Status));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            Assert.Equal(("CLEARTAX", "Delivered to Buyer Network"), await cn.QuerySingleAsync<(string, string)>(
                "SELECT AspCode, AspStatus FROM TblEInvoiceRecord WHERE RefType = 'Invoice' AND RefTrId = @Id", new { invoice.Id }));
        }
    }
}
