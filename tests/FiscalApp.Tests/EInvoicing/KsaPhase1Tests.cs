/*
 * With regime 1, a posted invoice gets a Generated KsaPhase1 record whose QR code is built
 * locally; Tlv decodes it so each tag can be checked.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // ZATCA Phase 1: the QR code is made here, from the company and the document, and nothing is sent.
    [Collection("ksa")]
    public class KsaPhase1Tests
    {
        private readonly SaudiCompanyFixture _t;
        public KsaPhase1Tests(SaudiCompanyFixture t) => _t = t;

        [Fact]
        public async Task A_posted_invoice_gets_a_QR_code_whose_TLV_gives_seller_VAT_number_time_total_and_VAT()
        {
            var ctx = _t.SignIn();
            // Regime 1 needs no gateway URL or key.
            Assert.True(await new PreferenceRepository(ctx).SaveEInvoiceSettingsAsync(1, null, null, _t.Login.TenantAppUserId));

            var invoice = await EInvoiceSetup.InvoiceAsync(ctx, EInvoiceSetup.Dispatch(ctx),
                await EInvoiceSetup.CustomerAsync(ctx, "Walk-in", EInvoiceSetup.SaudiArabia), EInvoiceSetup.Sar);

            var record = await EInvoiceSetup.RecordAsync(ctx, "Invoice", invoice.Id);
            Assert.Equal((EInvoiceStatus.Generated, EInvoiceRegime.KsaPhase1, SaudiCompanyFixture.Vat),
                (record.Status, record.Regime, record.SellerVatNumberSnapshot));
            // Tag 3 is the voucher time with a Z suffix; one line of 4 at 20 is 80, VAT at 15% is
            // 12, and the total is 92.
            Assert.Equal(new List<(int, string)>
            {
                (1, SaudiCompanyFixture.RegName), (2, SaudiCompanyFixture.Vat), (3, invoice.VchDateTime.ToString("yyyy-MM-ddTHH:mm:ss") + "Z"),
                (4, "92.00"), (5, "12.00")
            }, EInvoiceSetup.Tlv(record.QrCode));
        }
    }
}
