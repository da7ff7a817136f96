using EInvoiceStandIn;
using FiscalApp.Lib.Services.UaeAsp;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // The platform's own partner ASP (Zalraro, at the base URL the platform admin gives it): a company is onboarded
    // with it and linked, its documents go through Fenrezo's route, and the master database keeps what was sent.
    [Collection("uae")]
    public class PartnerAspTests
    {
        /// <summary>
        /// Shared by every test in the "uae" collection, so rows written through its master
        /// repository outlive each test.
        /// </summary>
        private readonly UaeCompanyFixture _t;
        public PartnerAspTests(UaeCompanyFixture t) => _t = t;

        [Fact]
        public async Task A_company_onboarded_with_the_partner_ASP_and_linked_sends_through_it_and_its_usage_is_counted()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            api.Zalraro.AddPartner("fenrezo-partner", "partner-secret");
            api.Network.Register(EInvoiceSetup.BuyerEndpoint);
            var aspId = await _t.Master.SavePartnerAspAsync(new EInvoicePartnerAsp
            {
                AspCode = "ZALRARO", Name = "Zalraro (sandbox)", Environment = 1, BaseUrl = api.BaseUrl, ClientId = "fenrezo-partner", IsActive = true
            }, EInvoiceSetup.Protector.Encrypt("partner-secret"));
            // Reads back the stored ciphertext and decrypts it with the same protector, so
            // onboarding also proves the encrypted round trip.
            var (asp, secret) = await _t.Master.GetPartnerAspWithSecretAsync(aspId);
            var onboarded = await new ZalraroConnector(api.Clients).OnboardCompanyAsync(
                new AspCredentials { BaseUrl = asp!.BaseUrl, ClientId = asp.ClientId, ClientSecret = EInvoiceSetup.Protector.Decrypt(secret!) },
                new AspOnboardRequest { Trn = UaeCompanyFixture.Trn, LegalName = UaeCompanyFixture.RegName, Street = "Sheikh Zayed Road", City = "Dubai",
                    Emirate = "DXB", UserName = "Accounts", UserEmail = "accounts@gulftrading.test" });
            // Stores what onboarding returned: the ASP-side VAT id, the company's own client id
            // with its secret encrypted, status Approved, and the onboarding steps joined with
            // spaces.
            await _t.Master.SaveCompanyEInvoiceLinkAsync(_t.CompanyId, aspId, UaeCompanyFixture.Trn, "accounts@gulftrading.test", onboarded.AspVatId,
                onboarded.ClientId, EInvoiceSetup.Protector.Encrypt(onboarded.ClientSecret!), EInvoiceLinkStatus.Approved, string.Join(" ", onboarded.Steps), null);
            await EInvoiceSetup.UaeAsync(ctx, "FENREZO");

            // Issuing the invoice makes the dispatch submit it through the link saved above.
            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx, api, _t.Master), await EInvoiceSetup.UaeBusinessAsync(ctx), EInvoiceSetup.Aed);

            var record = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.Submitted, EInvoiceRegime.UaePeppol), (record.Status, record.Regime));
            var sent = Assert.Single(await _t.Master.GetEInvoiceSubmissionsAsync(_t.CompanyId, 10));
            Assert.Equal(("Invoice", invoice.Id, invoice.FullVchNo, record.Uuid, "QUEUED"), (sent.RefType, sent.RefTrId, sent.DocumentNo, sent.AspUuid, sent.AspStatus));
            var link = (await _t.Master.GetCompanyEInvoiceLinkAsync(_t.CompanyId))!;
            // DocumentsTotal of 1 shows that this send was counted on the link.
            Assert.Equal((EInvoiceLinkStatus.Approved, true, 1), (link.Status, link.HasApiUser, link.DocumentsTotal));
            // Usage is asked for today's UTC date as both bounds, and the single row is named
            // after the ASP row saved above.
            var usage = Assert.Single(await _t.Master.GetEInvoiceUsageAsync(DateTime.UtcNow.Date, DateTime.UtcNow.Date, null!));
            Assert.Equal(("Zalraro (sandbox)", 1, 0, 1, 0), (usage.PartnerAspName, usage.Invoices, usage.CreditNotes, usage.Accepted, usage.Rejected));
        }

        [Fact]
        public async Task A_link_to_a_partner_ASP_that_is_switched_off_counts_as_retired_and_nothing_is_sent()
        {
            var ctx = _t.SignIn();
            await using var api = await EInvoiceApi.StartAsync();
            // The ASP is switched off while the link below is still saved as Approved, so only the
            // ASP's flag differs from the first test.
            var aspId = await _t.Master.SavePartnerAspAsync(new EInvoicePartnerAsp
            {
                AspCode = "CLEARTAX", Name = "ClearTax (sandbox)", Environment = 1, BaseUrl = api.BaseUrl, ClientId = "fenrezo", IsActive = false
            }, EInvoiceSetup.Protector.Encrypt("partner-secret"));
            await _t.Master.SaveCompanyEInvoiceLinkAsync(_t.CompanyId, aspId, UaeCompanyFixture.Trn, "accounts@gulftrading.test", null,
                UaeCompanyFixture.Trn, EInvoiceSetup.Protector.Encrypt("company-secret"), EInvoiceLinkStatus.Approved, null, null);
            await EInvoiceSetup.UaeAsync(ctx, "FENREZO");

            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx, api, _t.Master), await EInvoiceSetup.UaeBusinessAsync(ctx), EInvoiceSetup.Aed);

            // The route lookup reports Retired even though the link was saved Approved, because
            // its ASP is inactive.
            Assert.Equal(EInvoiceLinkStatus.Retired, (await _t.Master.GetFenrezoAspRouteAsync(_t.CompanyId)).Route!.Status);
            var record = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.Rejected, "Fenrezo e-invoicing isn't active for this company. Contact Fenrezo support."), (record.Status, record.ResponseLog));
            Assert.Empty(api.Requests);
        }
    }
}
