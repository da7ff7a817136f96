/*
 * Drives the sales document chain (estimate, order, delivery note, invoice, post delivery note)
 * through the same repositories a host uses. Each test creates its own item through
 * StockSetup.NewItemAsync, so its stock and journal checks see only that item. Documents are built
 * in memory, saved with AddAsync, which fills in their Ids, and read back with GetByIdAsync. The
 * SalesSetup and StockSetup helpers supply the repositories, the sample documents and direct SQL
 * reads of the journal and stock ledger. Each test checks both the stock and accounting side
 * effects and the quantity limits each step enforces on its source.
 */
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Sales
{
    // Estimate → sales order → delivery note → invoice, each step as a host calls it.
    [Collection("tenant")]
    public class SalesChainTests
    {
        /// <summary>
        /// xUnit injects this tenant fixture for the "tenant" collection. SignIn yields the
        /// TenantContext that every repository here is built from, and Login supplies the user id
        /// stamped on documents.
        /// </summary>
        private readonly TenantFixture _t;
        public SalesChainTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_estimate_totals_its_lines_with_tax_and_can_be_marked_accepted()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "ESTIMATE");
            var estimates = SalesSetup.Estimates(ctx);
            var estimate = new EstimateMaster
            {
                VchDateTime = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(30), BranchId = 1, CustomerId = await StockSetup.CustomerAsync(ctx),
                CurrencyId = 5, ExchangeRate = 1, Status = EstimateStatus.Draft, UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<EstimateDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = 3, Rate = 40 } }
            };

            Assert.True(await estimates.AddAsync(estimate));
            Assert.True(await estimates.SetStatusAsync(estimate.Id, EstimateStatus.Accepted, _t.Login.TenantAppUserId));

            var saved = (await estimates.GetByIdAsync(estimate.Id))!;
            // Saving computes the totals from the single line: 3 × 40 = 120 taxable, 5% of 120 = 6
            // tax, and 126 with tax. The status change to Accepted leaves them as they are.
            Assert.Equal((120m, 6m, 126m, EstimateStatus.Accepted), (saved.TotalTaxableAmount, saved.TotalTaxAmount, saved.TotalAmountWithTax, saved.Status));
            // FullVchNo is the formatted voucher number, so it must end with the numeric VchNo
            // whatever comes before it.
            Assert.EndsWith(saved.VchNo.ToString(), saved.FullVchNo);
            // Reading an estimate back loads each line's SelectedUnit for that line's item.
            Assert.Equal(item.ItemId, saved.Details.Single().SelectedUnit?.ItemId);
            // An estimate posts no journal, so the query returns no accounts.
            Assert.Empty(await SalesSetup.JournalAsync(ctx, "Estimate", estimate.Id));
        }

        [Fact]
        public async Task A_sales_order_converted_from_an_estimate_takes_its_open_quantity_and_locks_the_estimate_status()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "ORDER");
            var estimates = SalesSetup.Estimates(ctx);
            var estimate = new EstimateMaster
            {
                VchDateTime = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(30), BranchId = 1, CustomerId = await StockSetup.CustomerAsync(ctx),
                CurrencyId = 5, ExchangeRate = 1, Status = EstimateStatus.Sent, UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<EstimateDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = 5, Rate = 20 } }
            };
            Assert.True(await estimates.AddAsync(estimate));
            var orders = SalesSetup.Orders(ctx);

            // Only the listed estimate line is converted. Its Id is nullable and is set only once
            // AddAsync has saved the estimate, hence the !.Value.
            var orderId = await orders.ConvertFromEstimateAsync(new ConvertEstimateToSalesOrderRequest
            {
                EstimateId = estimate.Id, EstimateDetailIds = new List<int> { estimate.Details[0].Id!.Value }, VchDateTime = DateTime.Today, UserId = _t.Login.TenantAppUserId
            });

            var order = (await orders.GetByIdAsync(orderId))!;
            // The order takes the line's whole open quantity of 5 at 20, so 100 + 5% = 105. It
            // starts Open and keeps the id of its source estimate.
            Assert.Equal((SalesOrderStatus.Open, estimate.Id, 5m, 105m), (order.Status, order.SourceEstimateId, order.Details.Single().Qty, order.TotalAmountWithTax));
            Assert.Equal(5m, (await estimates.GetByIdAsync(estimate.Id))!.Details.Single().ConvertedQty);
            // Once part of it is converted, the estimate's status can no longer change, here to
            // Declined. ThrowsAnyAsync accepts any exception type.
            await Assert.ThrowsAnyAsync<Exception>(() => estimates.SetStatusAsync(estimate.Id, EstimateStatus.Declined, _t.Login.TenantAppUserId));

            // Lowering the order line from 5 to 3 and saving must rewrite the estimate line's
            // ConvertedQty to 3, so the two stay in step.
            order.Details[0].Qty = 3;
            order.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await orders.UpdateAsync(order));
            Assert.Equal(3m, (await estimates.GetByIdAsync(estimate.Id))!.Details.Single().ConvertedQty);
        }

        [Fact]
        public async Task A_delivery_note_issues_stock_at_cost_moves_the_order_status_and_an_invoice_from_it_posts_no_second_issue()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "DELIVERY");
            // Receives 10 units at 12.5 each. That gives the 4 × 12.5 = 50 cost that the delivery
            // note posts below.
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var orders = SalesSetup.Orders(ctx);
            var order = SalesSetup.NewOrder(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 6, rate: 20);
            Assert.True(await orders.AddAsync(order));
            var notes = SalesSetup.DeliveryNotes(ctx);

            var note = SalesSetup.DeliveryFrom(ctx, order, 4);
            Assert.True(await notes.AddAsync(note));

            // The note issues stock on its own: 10 received − 4 delivered = 6 on hand.
            Assert.Equal(6m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            var je = await SalesSetup.JournalAsync(ctx, "DeliveryNote", note.Id);
            // The issue is valued at cost, not at the sales rate of 20: 50 is debited to cost of
            // goods and credited to inventory. Indexing the dictionary throws if either account
            // has no rows.
            Assert.Equal((50m, -50m), (je[StockSetup.Cogs], je[StockSetup.Inventory]));
            var saved = (await orders.GetByIdAsync(order.Id))!;
            // 4 of the 6 ordered are on the note, so the order is PartiallyConverted and its line
            // shows 4 delivered.
            Assert.Equal((SalesOrderStatus.PartiallyConverted, 4m), (saved.Status, saved.Details.Single().ConvertedQtyToDN));

            // The invoice is linked to the note both on its header and on its line. That link is
            // what keeps it from issuing stock again.
            var invoice = StockSetup.NewInvoice(ctx, order.CustomerId, item, qty: 4, rate: 20);
            invoice.SourceDeliveryNoteId = note.Id;
            invoice.Details[0].SourceDeliveryNoteDetailId = note.Details[0].Id;
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            // Still 6 on hand, because an invoice made from a delivery note does not issue the
            // goods a second time.
            Assert.Equal(6m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            var ije = await SalesSetup.JournalAsync(ctx, "Invoice", invoice.Id);
            // The invoice posts only the sale: 4 × 20 = 80 credited to sales, 4 credited to VAT
            // and 84 debited to receivable. The next line checks that it posts no cost of goods.
            Assert.Equal((84m, -80m, -4m), (ije[StockSetup.Receivable], ije[StockSetup.SalesGoods], ije[StockSetup.OutputVat]));
            Assert.False(ije.ContainsKey(StockSetup.Cogs));
            var dn = (await notes.GetByIdAsync(note.Id))!;
            // Invoicing all 4 delivered units marks the note FullyConverted.
            Assert.Equal((DeliveryNoteStatus.FullyConverted, 4m), (dn.Status, dn.Details.Single().ConvertedQtyToInvoice));
        }

        [Fact]
        public async Task A_delivery_note_for_an_invoiced_sale_keeps_its_invoice_link_and_an_edit_issues_no_second_stock()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "INVOICED");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            // The helper's invoice (4 at 20) has already issued 4 of the 10 received.
            var invoice = await SalesSetup.InvoicedAsync(ctx, await StockSetup.CustomerAsync(ctx), item);
            var notes = SalesSetup.DeliveryNotes(ctx);
            var note = new DeliveryNoteMaster
            {
                VchTypeId = 36, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, CustomerId = invoice.CustomerId, CurrencyId = 5, ExchangeRate = 1,
                SourceInvoiceId = invoice.Id, Status = DeliveryNoteStatus.Open, UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<DeliveryNoteDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = 4, Rate = 20, SourceInvoiceDetailId = invoice.Details[0].Id } }
            };
            // A note made from an invoice rather than from a sales order carries SourceInvoiceId
            // on its header and SourceInvoiceDetailId on its line.
            Assert.True(await notes.AddAsync(note));

            var saved = (await notes.GetByIdAsync(note.Id))!;
            saved.UserIdModify = _t.Login.TenantAppUserId;
            // Saving the unchanged note as an edit must neither drop its invoice link nor issue
            // stock again.
            Assert.True(await notes.UpdateAsync(saved));

            // Still 6 on hand: neither the note nor its edit took stock beyond the invoice's 4.
            Assert.Equal((invoice.Id, 6m), ((await notes.GetByIdAsync(note.Id))!.SourceInvoiceId, await SalesSetup.OnHandAsync(ctx, item.ItemId)));
        }

        [Fact]
        public async Task A_post_delivery_note_delivers_invoiced_goods_up_to_the_invoiced_quantity_until_it_is_cancelled()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "POSTDN");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            var notes = new PostDeliveryNoteRepository(ctx);
            // Local factory for a delivery against the invoice's only line. Each call builds a new
            // note with the given quantity.
            PostDeliveryNoteMaster Deliver(decimal qty) => new()
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = invoice.CustomerId, SourceInvoiceId = invoice.Id, CurrencyId = 5, ExchangeRate = 1,
                UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<PostDeliveryNoteDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, Qty = qty, SourceInvoiceDetailId = invoice.Details[0].Id } }
            };

            var first = Deliver(3);
            Assert.True(await notes.AddAsync(first));
            // The invoice is for 4 and 3 are already delivered, so 2 more is refused with a
            // message naming the 1.00 that is left.
            var over = await Assert.ThrowsAnyAsync<Exception>(() => notes.AddAsync(Deliver(2)));
            Assert.Contains("only 1.00 remaining", over.Message);

            // Assert.Single fails unless exactly one note is listed, which shows the refused note
            // left nothing behind.
            var listed = Assert.Single(await notes.GetForInvoiceAsync(invoice.Id));
            Assert.Equal((PostDeliveryNoteStatus.Active, 3m), (listed.Status, listed.Details.Single().Qty));
            // Still 6 on hand and no journal: the invoice already issued the stock, and a post
            // delivery note neither moves stock nor posts a journal.
            Assert.Equal(6m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            Assert.Empty(await SalesSetup.JournalAsync(ctx, "PostDeliveryNote", first.Id));

            // Cancelling frees the note's 3 units, so a delivery of the full 4 fits afterwards.
            Assert.True(await notes.CancelAsync(first.Id, "Wrong van", _t.Login.TenantAppUserId));
            Assert.True(await notes.AddAsync(Deliver(4)));
        }

        [Fact]
        public async Task Each_step_of_the_chain_takes_no_more_than_its_source_has_left()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "OVERQTY");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var orders = SalesSetup.Orders(ctx);
            var order = SalesSetup.NewOrder(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 5, rate: 20);
            Assert.True(await orders.AddAsync(order));
            var notes = SalesSetup.DeliveryNotes(ctx);
            var note = SalesSetup.DeliveryFrom(ctx, order, 3);
            Assert.True(await notes.AddAsync(note));

            // On an order of 5 with 3 already on a note, a second note for 3 is refused, and the
            // message names the 2.00 left.
            var overDelivery = await Assert.ThrowsAnyAsync<Exception>(() => notes.AddAsync(SalesSetup.DeliveryFrom(ctx, order, 3)));
            Assert.Contains("only 2.00 remaining", overDelivery.Message);

            var shrunk = (await orders.GetByIdAsync(order.Id))!;
            shrunk.Details[0].Qty = 2;
            shrunk.UserIdModify = _t.Login.TenantAppUserId;
            // The order line can't drop to 2, which is below the 3 already delivered.
            await Assert.ThrowsAnyAsync<Exception>(() => orders.UpdateAsync(shrunk));

            var invoice = StockSetup.NewInvoice(ctx, order.CustomerId, item, qty: 4, rate: 20);
            invoice.SourceDeliveryNoteId = note.Id;
            invoice.Details[0].SourceDeliveryNoteDetailId = note.Details[0].Id;
            // The invoice asks for 4 against a note line of only 3, so it is refused.
            await Assert.ThrowsAnyAsync<Exception>(() => StockSetup.Invoices(ctx).AddAsync(invoice));

            // Only the first note issued stock (10 − 3 = 7), and the order still shows 3
            // delivered. The refused steps left no partial change.
            Assert.Equal(7m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            Assert.Equal(3m, (await orders.GetByIdAsync(order.Id))!.Details.Single().ConvertedQtyToDN);
        }

        [Fact]
        public async Task Cancelling_a_delivery_note_puts_its_stock_back_reverses_its_journal_and_reopens_the_order()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "DNCANCEL");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var orders = SalesSetup.Orders(ctx);
            var order = SalesSetup.NewOrder(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 4, rate: 20);
            Assert.True(await orders.AddAsync(order));
            var notes = SalesSetup.DeliveryNotes(ctx);
            var note = SalesSetup.DeliveryFrom(ctx, order, 4);
            Assert.True(await notes.AddAsync(note));
            // Delivering all 4 ordered makes the order FullyConverted, the state that cancelling
            // must undo.
            Assert.Equal(SalesOrderStatus.FullyConverted, (await orders.GetByIdAsync(order.Id))!.Status);

            Assert.True(await notes.CancelAsync(note.Id, "Customer not at site", _t.Login.TenantAppUserId));

            // Cancelling returns the 4 units, taking stock back to the 10 received.
            Assert.Equal(10m, await SalesSetup.OnHandAsync(ctx, item.ItemId));
            // Every account in the note's journal nets to zero after the cancel. Assert.All would
            // also pass on an empty result.
            Assert.All((await SalesSetup.JournalAsync(ctx, "DeliveryNote", note.Id)).Values, v => Assert.Equal(0m, v));
            Assert.Equal(DeliveryNoteStatus.Cancelled, (await notes.GetByIdAsync(note.Id))!.Status);
            var reopened = (await orders.GetByIdAsync(order.Id))!;
            // The order returns to Open with nothing delivered, and the last line shows the full 4
            // can be delivered again.
            Assert.Equal((SalesOrderStatus.Open, 0m), (reopened.Status, reopened.Details.Single().ConvertedQtyToDN));
            Assert.True(await notes.AddAsync(SalesSetup.DeliveryFrom(ctx, order, 4)));
        }
    }
}
