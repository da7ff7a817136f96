/*
 * Each test stocks a new item with 10 units at a cost of 12.5, sells a new customer 4 units at 20
 * (84.00 with tax), then returns part of them through a credit note. The tests cover the stock,
 * journal and open credit a posted note produces. They also check the cap on returns across notes,
 * the reversal done by a cancel and its refusal once the credit is spent. The last test posts a
 * draft note by updating its status.
 */
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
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
            var item = await StockSetup.NewItemAsync(ctx, "RETURN");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Credit note customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            var note = SalesSetup.ReturnOf(ctx, invoice, 2);
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));

            // 10 received, 4 sold and 2 returned leaves 8 on hand.
            Assert.Equal(8m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            var je = await SalesSetup.JournalAsync(ctx, "CreditNote", note.Id);
            // Journal amounts are per account with debits positive. The customer is credited 2 ×
            // 20 + 2 tax = 42, while revenue and output VAT are debited back 40 and 2.
            Assert.Equal(-42m, je[StockSetup.Receivable]);
            Assert.Equal(40m, je[StockSetup.SalesGoods]);
            Assert.Equal(2m, je[StockSetup.OutputVat]);
            // The units go back to inventory at the 12.5 cost they were sold at, 2 × 12.5 = 25.
            // The same amount is reversed out of cost of goods sold.
            Assert.Equal((25m, -25m), (je[StockSetup.Inventory], je[StockSetup.Cogs]));
            var credit = Assert.Single(await SalesSetup.Payments(ctx).GetOpenCreditsAsync(customerId));
            // The whole 42 becomes one open credit, traced back to the note through SourceTrId.
            Assert.Equal((42m, 42m, note.Id), (credit.Amount, credit.RemainingAmount, credit.SourceTrId));
        }

        [Fact]
        public async Task A_credit_note_returns_no_more_than_was_invoiced_its_cancel_reverses_it_and_a_used_one_cannot_be_cancelled()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RETLIMIT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Credit note cancel customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            var notes = SalesSetup.CreditNotes(ctx);
            var note = SalesSetup.ReturnOf(ctx, invoice, 3);
            Assert.True(await notes.AddAsync(note));

            // 3 of the 4 units are already returned, so 2 more would make 5, and the note is
            // refused.
            var over = await Assert.ThrowsAnyAsync<Exception>(() => notes.AddAsync(SalesSetup.ReturnOf(ctx, invoice, 2)));
            Assert.Contains("more than the invoiced quantity", over.Message);

            Assert.True(await notes.CancelAsync(note.Id, "Entered twice", _t.Login.TenantAppUserId));

            // After the cancel the 3 units leave stock again, leaving 10 - 4 = 6.
            Assert.Equal(6m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            // The reversing entries bring every account the note touched back to zero.
            Assert.All((await SalesSetup.JournalAsync(ctx, "CreditNote", note.Id)).Values, v => Assert.Equal(0m, v));
            Assert.Empty(await SalesSetup.Payments(ctx).GetOpenCreditsAsync(customerId));

            // The cancelled note no longer counts toward the cap, so all 4 units can now be
            // returned.
            var again = SalesSetup.ReturnOf(ctx, invoice, 4);
            Assert.True(await notes.AddAsync(again));
            // Paying out 10 of the new note's credit marks that credit as partly used.
            Assert.True(await new CustomerCreditRefundRepository(ctx).AddAsync(new CustomerCreditRefund
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, PaidFromAccId = StockSetup.Cash, RefundAmount = 10,
                Note = "Part refund", UserIdAdd = _t.Login.TenantAppUserId
            }));
            var used = await Assert.ThrowsAnyAsync<Exception>(() => notes.CancelAsync(again.Id, "Too late", _t.Login.TenantAppUserId));
            Assert.Contains("already been partially or fully used", used.Message);
        }

        [Fact]
        public async Task A_draft_credit_note_posted_by_an_edit_is_stored_posted_and_credits_the_customer()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RETDRAFT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Draft credit note customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            var notes = SalesSetup.CreditNotes(ctx);
            var note = SalesSetup.ReturnOf(ctx, invoice, 2);
            note.Status = CreditNoteStatus.Draft;
            Assert.True(await notes.AddAsync(note));

            var draft = (await notes.GetByIdAsync(note.Id))!;
            draft.Status = CreditNoteStatus.Posted;
            draft.UserIdModify = _t.Login.TenantAppUserId;
            // Posting is done through an update that flips the status, with the modifying user
            // set.
            Assert.True(await notes.UpdateAsync(draft));

            Assert.Equal(CreditNoteStatus.Posted, (await notes.GetByIdAsync(note.Id))!.Status);
            // After the update the customer holds the note's 42 as one untouched open credit.
            var credit = Assert.Single(await SalesSetup.Payments(ctx).GetOpenCreditsAsync(customerId));
            Assert.Equal((42m, 42m), (credit.Amount, credit.RemainingAmount));
        }
    }
}
