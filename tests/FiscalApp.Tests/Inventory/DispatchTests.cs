/*
 * Tests the dispatch centre. With dispatch for invoices turned on in the preferences, an invoice
 * line shows as pending, is dispatched in part, refuses a dispatch beyond what remains, and has
 * part of a dispatch undone. The stock on hand is checked to show that dispatch records movement
 * only; the invoice already took the stock.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    [Collection("tenant")]
    public class DispatchTests
    {
        private readonly TenantFixture _t;
        public DispatchTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_dispatch_centre_records_what_left_for_an_invoice_line_without_moving_stock_and_undoes_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var preferences = new PreferenceRepository(ctx);
            // The null-forgiving operator assumes preferences exist for the company; they are
            // changed and saved before the invoice is made.
            var p = (await preferences.GetAsync())!;
            (p.EnableDispatchCenter, p.DispatchStartDate, p.DispatchForInvoice) = (true, DateTime.Today, true);
            Assert.True(await preferences.UpdateAsync(p));

            var item = await StockSetup.NewItemAsync(ctx, "DISPATCH");
            await StockSetup.ReceiveAsync(ctx, item, 10, 5);
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 4, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));

            var dispatch = new DispatchRepository(ctx, new UserBranchAccessRepository(ctx));
            // Open-only filtering lists the new invoice with Pending status.
            var open = await dispatch.GetListAsync(new DispatchListFilter { RefType = "Invoice", OpenOnly = true }, user);
            Assert.Equal(DispatchStatus.Pending, open.Single(d => d.RefTrId == invoice.Id).Status);
            var line = (await dispatch.GetDocumentAsync("Invoice", invoice.Id, 1, user))!.Lines.Single();
            // The line requires the invoice's full 4 units in the base unit.
            Assert.Equal(4m, line.RequiredBaseQty);

            // Dispatches 3 of the 4 units from warehouse 1.
            Assert.True(await dispatch.DispatchAsync(new DispatchRequest
            {
                RefType = "Invoice", RefTrId = invoice.Id, WarehouseId = 1, UserId = user, Note = "Van 1",
                Lines = new List<DispatchLineRequest> { new() { RefDtlId = line.RefDtlId, Qty = 3 } }
            }));
            var doc = (await dispatch.GetDocumentAsync("Invoice", invoice.Id, 1, user))!;
            Assert.Equal((DispatchStatus.PartiallyDispatched, 3m), (doc.Status, doc.Lines.Single().DispatchedBaseQty));
            Assert.Equal(6m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));   // the invoice took the stock, dispatch moves none

            // Asking for 2 more exceeds the 4 − 3 = 1 still undispatched, so it is refused.
            var more = await Assert.ThrowsAnyAsync<Exception>(() => dispatch.DispatchAsync(new DispatchRequest
            {
                RefType = "Invoice", RefTrId = invoice.Id, WarehouseId = 1, UserId = user,
                Lines = new List<DispatchLineRequest> { new() { RefDtlId = line.RefDtlId, Qty = 2 } }
            }));
            Assert.Contains("Only 1 left to dispatch", more.Message);

            // Undoes 1 unit of the single dispatch entry.
            Assert.True(await dispatch.UndoAsync(new UndoDispatchRequest { EntryId = doc.History.Single().Id, Qty = 1, UserId = user, Note = "One returned to shelf" }));
            doc = (await dispatch.GetDocumentAsync("Invoice", invoice.Id, 1, user))!;
            // 3 − 1 = 2 units now count as dispatched.
            Assert.Equal(2m, doc.Lines.Single().DispatchedBaseQty);
            // The undo is kept as its own history entry beside the original dispatch.
            Assert.Equal(2, doc.History.Count);
        }
    }
}
