using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Sales
{
    // Sales returns: a credit note against an invoice restocks what comes back, reverses the sale's ledger and
    // leaves the customer a credit.
    [Collection("tenant")]
    public class CreditNoteTests
    {
        private readonly TenantFixture _t;
        public CreditNoteTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_credit_note_restocks_at_the_sold_cost_reverses_revenue_vat_and_cogs_and_credits_the_customer()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "C6");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Credit note customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            var note = SalesSetup.ReturnOf(ctx, invoice, 2);
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));

            Assert.Equal(8m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            var je = await SalesSetup.JournalAsync(ctx, "CreditNote", note.Id);
            Assert.Equal(-42m, je[StockSetup.Receivable]);
            Assert.Equal(40m, je[StockSetup.SalesGoods]);
            Assert.Equal(2m, je[StockSetup.OutputVat]);
            Assert.Equal((25m, -25m), (je[StockSetup.Inventory], je[StockSetup.Cogs]));
            var credit = Assert.Single(await SalesSetup.Payments(ctx).GetOpenCreditsAsync(customerId));
            Assert.Equal((42m, 42m, note.Id), (credit.Amount, credit.RemainingAmount, credit.SourceTrId));
        }
    }
}
