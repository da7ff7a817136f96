/*
 * Tests moving-average re-costing. A back-dated receipt leaves its item in a pending-adjustment
 * queue, and running that adjustment restates the later invoice's unit cost, cost of sales and
 * inventory credit. A full re-post first reports its corrections as a dry run, changing nothing,
 * and applies them only when the same request is sent again with Commit set. The checks read the
 * stock ledger and journal nets directly.
 */
using Dapper;
using FiscalApp.Lib.Repositories.AssetRepo;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    // A re-cost restates every document of the company, so it runs in a company of its own.
    public class CostAdjustmentTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public CostAdjustmentTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The re-post is built on the goods-receipt and bill repositories, which share one item
        /// and unit repository.
        /// </summary>
        private static InventoryCostRepostRepository Repost(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            var items = new ItemRepository(ctx, units);
            return new InventoryCostRepostRepository(ctx, new GoodsReceiptRepository(ctx, items, units),
                new BillRepository(ctx, items, units, new LandedCostRepository(ctx), new AssetAdjustmentRepository(ctx)));
        }

        [Fact]
        public async Task A_back_dated_receipt_queues_its_item_and_the_pending_adjustment_restates_the_later_sales_cost_and_journal()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "COSTADJ", (int)CostingMethod.MovingAverage);
            // The first receipt is dated three days back, before the invoice that follows.
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, DateTime.Today.AddDays(-3));
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 5, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            // Before re-costing, the sale's cost of sales is 5 units × 10 = 50.
            Assert.Equal(50m, await InventorySetup.NetAsync(ctx, "Invoice", invoice.Id, StockSetup.Cogs));

            // ten more at 16 two days back: the invoice's moving average becomes (100 + 160) / 20 = 13
            await StockSetup.ReceiveAsync(ctx, item, 15, 16, DateTime.Today.AddDays(-2));
            var repost = Repost(ctx);
            var status = await repost.GetAdjustmentStatusAsync();
            // The status reports the database triggers as installed.
            Assert.True(status.TriggersInstalled);
            var pending = status.Pending.Single(p => p.ItemId == item.ItemId);
            // The pending entry for the item starts at the back-dated receipt's date.
            Assert.Equal((DateTime.Today.AddDays(-2), item.ItemCode, item.ItemName), (pending.FromDate, pending.ItemCode, pending.ItemName));

            // It returns true because an adjustment was pending.
            Assert.True(await repost.RunPendingAdjustmentAsync());

            using var cn = new MySqlConnection(ctx.ConnectionString);
            // After the adjustment the invoice's ledger unit cost is 13.
            Assert.Equal(13m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT UnitCost FROM TblStockLedger WHERE RefType = 'Invoice' AND RefTrId = @Id", new { invoice.Id }));
            // Worked: 5 units × 13 = 65 of cost of sales, and the inventory side is credited the
            // same 65.
            Assert.Equal(65m, await InventorySetup.NetAsync(ctx, "Invoice", invoice.Id, StockSetup.Cogs));
            Assert.Equal(-65m, await InventorySetup.NetAsync(ctx, "Invoice", invoice.Id, StockSetup.Inventory));
            // Running the adjustment empties the queue, so a second run finds nothing and returns
            // false.
            Assert.Empty((await repost.GetAdjustmentStatusAsync()).Pending);
            Assert.False(await repost.RunPendingAdjustmentAsync());
        }

        [Fact]
        public async Task A_full_re_post_shows_its_corrections_in_a_dry_run_and_applies_them_when_committed()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "REPOST", (int)CostingMethod.MovingAverage);
            await StockSetup.ReceiveAsync(ctx, item, 4, 10, DateTime.Today.AddDays(-3));
            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 2, rate: 20);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            await StockSetup.ReceiveAsync(ctx, item, 6, 22, DateTime.Today.AddDays(-1));   // average 16 from then on
            var repost = Repost(ctx);
            var request = new InventoryCostRepostRequest { UserId = _t.Login.TenantAppUserId };

            // With Commit left unset, RunAsync only reports what it would change.
            var dry = await repost.RunAsync(request);
            Assert.False(dry.Committed);
            var correction = dry.Corrections.Single(c => c.RefType == "Invoice" && c.RefTrId == invoice.Id);
            // The correction for the invoice shows the posted −20 beside the expected −32, which
            // is 2 units × 16.
            Assert.Equal((-20m, -32m), (correction.PostedAmount, correction.ExpectedAmount));
            // The dry run left the posted cost of sales at 20.
            Assert.Equal(20m, await InventorySetup.NetAsync(ctx, "Invoice", invoice.Id, StockSetup.Cogs));

            // The same request is sent again, now with Commit set.
            request.Commit = true;
            Assert.True((await repost.RunAsync(request)).Committed);
            Assert.Equal(32m, await InventorySetup.NetAsync(ctx, "Invoice", invoice.Id, StockSetup.Cogs));
            // A committed full re-post also clears any pending entry for the item.
            Assert.DoesNotContain((await repost.GetAdjustmentStatusAsync()).Pending, p => p.ItemId == item.ItemId);
        }
    }
}
