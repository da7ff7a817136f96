/*
 * Posts stock documents through the library's repositories against the company database shared by
 * the "tenant" collection fixture, then reads the stock summary and the journal rows directly with
 * Dapper. Each test makes its own item through StockSetup, so that item's quantity and value start
 * from nothing. Each test then posts a document, checks stock and journal, cancels the document
 * and checks that both effects are reversed.
 */
using Dapper;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models.InventoryModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Stock
{
    /// <summary>
    /// Classes in the same xUnit collection share one TenantFixture and do not run in parallel with
    /// each other, so they post into one company database one after another.
    /// </summary>
    [Collection("tenant")]
    public class StockPostingTests
    {
        private readonly TenantFixture _t;
        public StockPostingTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_inventory_adjustment_raises_stock_and_debits_inventory_and_its_cancel_reverses_both()
        {
            // The context's connection string serves both the repositories and the raw queries
            // further down.
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "ADJUST");
            var units = new UnitRepository(ctx);
            var items = new ItemRepository(ctx, units);
            var adjustments = new InventoryAdjustmentRepository(ctx, items, units);

            // as the migration tool posts opening stock: base unit, new quantity and rate, equity as the other side
            var adj = new InventoryAdjustmentMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, Reason = InventoryAdjustmentReason.OpeningStock,
                Status = InventoryAdjustmentStatus.Posted, Note = "Opening stock", AccIdInventoryAdjustmentOverride = StockSetup.OpeningEquity,
                UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<InventoryAdjustmentDetail>
                {
                    new() { ItemId = item.ItemId, ItemCode = item.ItemCode, ItemName = item.ItemName, UnitId = item.BaseUnitId, NewQty = 10, Rate = 12.5m, TrackingMethod = item.TrackingMethod, LineNo = 1 }
                }
            };
            // The queries below filter on adj.Id, so AddAsync has to fill in the new document's
            // id.
            Assert.True(await adjustments.AddAsync(adj));

            var stock = new StockReportRepository(ctx);
            var row = (await stock.GetStockSummaryAsync(item.ItemId, 1, null)).Single();
            // Worked value: 10 units at a rate of 12.5 give a stock value of 125.
            Assert.Equal((10m, 125m), (row.OnHandQty, row.StockValue));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The adjustment's journal has to balance, debit the 125 to Inventory and credit the
            // same amount to the override account set on the adjustment.
            var je = (await cn.QueryAsync<(int AccId, decimal Dr, decimal Cr)>(
                "SELECT AccId, DrAmount, CrAmount FROM TblJournalEntry WHERE RefType = 'InventoryAdjustment' AND RefTrId = @Id", new { adj.Id })).ToList();
            Assert.Equal(je.Sum(r => r.Dr), je.Sum(r => r.Cr));
            Assert.Equal(125m, je.Where(r => r.AccId == StockSetup.Inventory).Sum(r => r.Dr));
            Assert.Equal(125m, je.Where(r => r.AccId == StockSetup.OpeningEquity).Sum(r => r.Cr));

            Assert.True(await adjustments.CancelAsync(adj.Id, "Counted again", _t.Login.TenantAppUserId));

            // Once the adjustment is cancelled, the summary returns no row for the item at all
            // rather than a row of zeros.
            Assert.Empty(await stock.GetStockSummaryAsync(item.ItemId, 1, null));
            // Each account's net over the original and the reversing rows has to come to zero.
            var net = await cn.QueryAsync<decimal>(
                "SELECT SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'InventoryAdjustment' AND RefTrId = @Id GROUP BY AccId", new { adj.Id });
            Assert.All(net, n => Assert.Equal(0m, n));
            Assert.Equal(InventoryAdjustmentStatus.Cancelled, (await adjustments.GetByIdAsync(adj.Id)).Status);
        }

        [Fact]
        public async Task A_credit_invoice_issues_stock_at_cost_posts_revenue_vat_receivable_and_cogs_keeps_the_trial_balance_and_its_cancel_reverses_it()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "INVOICE");
            // The item starts with 10 on hand at 12.5, a value of 125.
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var invoices = StockSetup.Invoices(ctx);

            var invoice = StockSetup.NewInvoice(ctx, await StockSetup.CustomerAsync(ctx), item, qty: 4, rate: 20);
            Assert.True(await invoices.AddAsync(invoice));

            var row = (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Single();
            // Issuing 4 at a cost of 12.5 takes 50 out, which leaves 6 units worth 75.
            Assert.Equal((6m, 75m), (row.OnHandQty, row.StockValue));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Each account maps to its net Dr minus Cr, so a debit balance is positive and a
            // credit balance negative.
            var je = (await cn.QueryAsync<(int AccId, decimal Dr, decimal Cr)>(
                "SELECT AccId, SUM(DrAmount), SUM(CrAmount) FROM TblJournalEntry WHERE RefType = 'Invoice' AND RefTrId = @Id GROUP BY AccId", new { invoice.Id }))
                .ToDictionary(r => r.AccId, r => r.Dr - r.Cr);
            // Worked example: 4 × 20 = 80 of sales, 5% VAT on it is 4, so the receivable is 84.
            // COGS and Inventory move by 50, the cost at 12.5 rather than the selling price.
            Assert.Equal(84m, je[StockSetup.Receivable]);
            Assert.Equal(-80m, je[StockSetup.SalesGoods]);
            Assert.Equal(-4m, je[StockSetup.OutputVat]);
            Assert.Equal(50m, je[StockSetup.Cogs]);
            Assert.Equal(-50m, je[StockSetup.Inventory]);
            // A zero total across all accounts shows the invoice's journal balances.
            Assert.Equal(0m, je.Values.Sum());

            // The trial balance covers every posting in the company database over the past year,
            // including other tests' documents, and it has to balance on both the closing and the
            // period columns.
            var tb = await new FinancialReportRepository(ctx).GetTrialBalanceAsync(DateTime.Today.AddYears(-1), DateTime.Today);
            Assert.Equal(tb.Sum(r => r.ClosingDr), tb.Sum(r => r.ClosingCr));
            Assert.Equal(tb.Sum(r => r.PeriodDr), tb.Sum(r => r.PeriodCr));

            // The cancel has to restore the 10 units and the 125 of value and zero out each
            // account's net.
            Assert.True(await invoices.CancelAsync(invoice.Id, "Customer declined", _t.Login.TenantAppUserId));
            row = (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Single();
            Assert.Equal((10m, 125m), (row.OnHandQty, row.StockValue));
            Assert.All(await cn.QueryAsync<decimal>("SELECT SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'Invoice' AND RefTrId = @Id GROUP BY AccId", new { invoice.Id }),
                n => Assert.Equal(0m, n));
        }
    }
}
