/*
 * Tests merging one item into another through ItemMergeRepository. A preview reports whether the
 * merge may go ahead and how many rows per table it would touch. MergeAsync then rewrites those
 * rows onto the target and can delete the source. The first test sums stock before the merge and
 * afterwards checks the stock, an invoice line, the item row and the cost re-post queue. The
 * second test checks that one item given as both source and target is blocked in the preview and
 * refused by MergeAsync with the same message.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Maintenance
{
    // Merge duplicate items rewrites every table that names an item, so the class has a company of its own.
    public class ItemMergeTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public ItemMergeTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Merging_a_duplicate_item_moves_its_stock_and_documents_onto_the_kept_item_and_deletes_it()
        {
            var ctx = _t.SignIn();
            var (duplicate, kept) = (await StockSetup.NewItemAsync(ctx, "DUP"), await StockSetup.NewItemAsync(ctx, "KEEP"));
            await StockSetup.ReceiveAsync(ctx, duplicate, 4, 10);
            await StockSetup.ReceiveAsync(ctx, kept, 6, 10);
            // The duplicate item now has two stock ledger rows, its receipt and this sale.
            var invoice = await SalesSetup.InvoicedAsync(ctx, await StockSetup.CustomerAsync(ctx), duplicate, qty: 1);
            // stock counted in late on both, so both wait for a cost re-post
            foreach (var item in new[] { duplicate, kept })
                await StockSetup.ReceiveAsync(ctx, item, 1, 10, DateTime.Today.AddDays(-3));
            // Stock is 4 − 1 + 1 = 4 on the duplicate and 6 + 1 = 7 on the kept item, so the kept
            // item must show 11 after the merge.
            var onHand = await SalesSetup.OnHandAsync(ctx, duplicate.ItemId) + await SalesSetup.OnHandAsync(ctx, kept.ItemId);
            var merges = new ItemMergeRepository(ctx);

            var preview = await merges.PreviewAsync(duplicate.ItemId, kept.ItemId, _t.Login.TenantAppUserId);
            Assert.True(preview.CanMerge);
            // The 3 rows are the duplicate's receipt, sale and late receipt.
            Assert.Equal(3, preview.Tables.Single(t => t.Table.Equals("TblStockLedger", StringComparison.OrdinalIgnoreCase)).Rows);

            var merged = await merges.MergeAsync(new ItemMergeRequest
            {
                SourceItemId = duplicate.ItemId, TargetItemId = kept.ItemId, DeleteSource = true, UserId = _t.Login.TenantAppUserId
            });

            Assert.True(merged.Merged && merged.SourceDeleted);
            Assert.Equal(onHand, await SalesSetup.OnHandAsync(ctx, kept.ItemId));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The invoice made for the duplicate now points at the kept item.
            Assert.Equal(kept.ItemId, await cn.ExecuteScalarAsync<int>("SELECT ItemId FROM TblInvoiceDetail WHERE InvoiceId = @Id", new { invoice.Id }));
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblItem WHERE ItemId = @ItemId", new { duplicate.ItemId }));
            // Both items were queued, and exactly one queue row is left, for the kept item.
            Assert.Equal(new[] { kept.ItemId }, await cn.QueryAsync<int>(
                "SELECT ItemId FROM TblCostAdjustmentQueue WHERE ItemId IN @Ids", new { Ids = new[] { duplicate.ItemId, kept.ItemId } }));
        }

        [Fact]
        public async Task An_item_cannot_be_merged_into_itself()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "SELF");
            var merges = new ItemMergeRepository(ctx);

            Assert.Equal("Choose two different items.", Assert.Single((await merges.PreviewAsync(item.ItemId, item.ItemId, _t.Login.TenantAppUserId)).Blockers));
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => merges.MergeAsync(new ItemMergeRequest
            {
                SourceItemId = item.ItemId, TargetItemId = item.ItemId, DeleteSource = true, UserId = _t.Login.TenantAppUserId
            }));
            Assert.Equal("Choose two different items.", refused.Message);
            // After the refusal, the item is still present and active.
            Assert.Equal(1, (await new ItemRepository(ctx, new UnitRepository(ctx)).GetByIdAsync(item.ItemId)).IsActive);
        }
    }
}
