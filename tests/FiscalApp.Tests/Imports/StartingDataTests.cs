/*
 * Tests the starting-data wizard on its own company: items, then opening stock for those items,
 * then opening account balances. Each test signs in, builds the wizard through WizardAsync,
 * previews an in-memory workbook to get an upload token, and imports by that token with a map from
 * field keys to heading text. Results are checked through the wizard's own counts and through SQL
 * run straight against the stock ledger and journal tables. The class fixture gives every test
 * here the same company, so each test uses its own item-code prefix (ST-, SR-) and OnHandAsync
 * filters by that prefix.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Tests.MasterData;
using FiscalApp.Tests.Stock;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Imports
{
    // The starting-data wizard, run on a company of its own as a newly set-up company runs it.
    public class StartingDataTests : IClassFixture<TenantFixture>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class; it carries the master, the
        /// company id, the login and the tenant connection.
        /// </summary>
        private readonly TenantFixture _t;
        public StartingDataTests(TenantFixture t) => _t = t;

        // The wizard as a host builds it on the connection the master hands out once the company's setup is finished
        // (the caller signs in first: the identity flows with its own async context).
        private static async Task<StartingDataRepository> WizardAsync(TenantFixture t)
        {
            // The connection string is asked of the master for this company; the null-forgiving
            // operator assumes setup has finished and a string comes back. The context also
            // carries the signed-in user's id.
            var ctx = new TenantContext
            {
                ConnectionString = (await t.Master.GetStartingDataConnectionAsync(t.CompanyId))!, CompanyId = t.CompanyId, AuthenticatedUserId = t.Login.TenantAppUserId
            };
            // A single UnitRepository is shared by the item import and by the ItemRepository
            // inside the adjustment repository.
            var units = new UnitRepository(ctx);
            // The wizard is composed from the client import, an item import with a fresh memory
            // cache, inventory adjustments for opening stock, and journal vouchers for account
            // balances.
            return new StartingDataRepository(ctx, ImportSetup.Clients(ctx), new ItemImportRepository(ctx, units, new MemoryCache(new MemoryCacheOptions())),
                new InventoryAdjustmentRepository(ctx, new ItemRepository(ctx, units), units), new JournalVoucherRepository(ctx));
        }

        /// <summary>
        /// FieldKey names the wizard's field and ExcelColumn is the heading text written in row 1
        /// of the workbook, for example ("ItemCode", "Code").
        /// </summary>
        private static List<StartingDataColumn> Columns(params (string Field, string Column)[] map) =>
            map.Select(m => new StartingDataColumn { FieldKey = m.Field, ExcelColumn = m.Column }).ToList();

        [Fact]
        public async Task The_wizard_imports_items_then_their_opening_stock_against_opening_equity()
        {
            _t.SignIn();
            var wizard = await WizardAsync(_t);
            // The item count is read before the import so the later check is relative to it, since
            // other tests in this company may already have added items.
            var itemCount = (await wizard.GetInfoAsync()).Counts["items"];

            using var items = ImportSetup.Workbook(["Item code", "Item name", "Unit", "Price", "Category", "Cost"],
                ["ST-1", "Starting bolt", "PCS", 3m, "Fasteners", 2m], ["ST-2", "Starting nut", "PCS", 1m, "Fasteners", 0.5m]);
            // Preview must come first: the import names the upload only by the token the preview
            // returns.
            var preview = await wizard.PreviewAsync("items", items, "items.xlsx");
            var imported = await wizard.ImportAsync("items", new StartingDataImportRequest
            {
                UploadToken = preview.UploadToken,
                Columns = Columns(("ItemCode", "Item code"), ("ItemName", "Item name"), ("BaseUnitCode", "Unit"), ("BaseSellPrice", "Price"), ("ItemCategoryName", "Category"), ("BaseCostPrice", "Cost"))
            });
            // Both rows were imported and neither failed.
            Assert.Equal((2, 0), (imported.SuccessCount, imported.FailureCount));
            Assert.Equal(itemCount + 2, (await wizard.GetInfoAsync()).Counts["items"]);

            using var stock = ImportSetup.Workbook(["Code", "Qty", "Cost"], ["ST-1", 40, 2m], ["ST-2", 100, null]); // ST-2's cost left empty: the item's cost price
            preview = await wizard.PreviewAsync("opening-stock", stock, "stock.xlsx");
            // Opening stock also needs a branch, a warehouse and a date in the request, which the
            // items import did not.
            var posted = await wizard.ImportAsync("opening-stock", new StartingDataImportRequest
            {
                UploadToken = preview.UploadToken, BranchId = 1, WarehouseId = 1, Date = DateTime.Today,
                Columns = Columns(("ItemCode", "Code"), ("Qty", "Qty"), ("UnitCost", "Cost"))
            });
            // Both stock rows were posted in one adjustment, whose voucher number comes back as
            // posted.Document.
            Assert.Equal(2, posted.SuccessCount);

            // The pattern ST-% picks up only this test's two items, returned in code order.
            Assert.Equal(new[] { ("ST-1", 40m), ("ST-2", 100m) }, await OnHandAsync("ST-%"));
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            // Net debit minus credit per account, over the journal lines of the adjustment whose
            // FullVchNo equals the returned document.
            var journal = (await cn.QueryAsync<(int AccId, decimal Net)>(
                @"SELECT e.AccId, SUM(e.DrAmount - e.CrAmount) FROM TblJournalEntry e JOIN TblInventoryAdjustment a ON a.Id = e.RefTrId
                  WHERE e.RefType = 'InventoryAdjustment' AND a.FullVchNo = @Document GROUP BY e.AccId ORDER BY e.AccId", new { posted.Document })).ToList();
            // Worked: 40 × 2 = 80 for ST-1 plus 100 × 0.5 = 50 for ST-2 at its item cost gives 130
            // debited to inventory, with the matching 130 credited to opening equity. Rows are
            // ordered by AccId, so this order expects the inventory id to sort below the
            // opening-equity id.
            Assert.Equal(new[] { (StockSetup.Inventory, 130m), (StockSetup.OpeningEquity, -130m) }, journal);
        }

        [Fact]
        public async Task Opening_stock_posts_nothing_while_a_row_is_wrong_and_the_same_stock_imported_again_is_refused()
        {
            // SignIn returns the tenant context used here to create the item directly, outside the
            // wizard.
            var ctx = _t.SignIn();
            var wizard = await WizardAsync(_t);
            await MasterSetup.NewProductAsync(ctx, await MasterSetup.CategoryAsync(ctx, "Starting rules"), "SR-1", "Starting rule pipe");
            // Runs preview and then import for the given rows, with the same columns, branch,
            // warehouse and date each time.
            async Task<StartingDataImportResult> ImportAsync(params object?[][] rows)
            {
                var preview = await wizard.PreviewAsync("opening-stock", ImportSetup.Workbook(["Code", "Qty", "Cost"], rows), "stock.xlsx");
                return await wizard.ImportAsync("opening-stock", new StartingDataImportRequest
                {
                    UploadToken = preview.UploadToken, BranchId = 1, WarehouseId = 1, Date = DateTime.Today,
                    Columns = Columns(("ItemCode", "Code"), ("Qty", "Qty"), ("UnitCost", "Cost"))
                });
            }

            // SR-404 matches no item, so that row cannot be posted.
            var refused = await ImportAsync(["SR-1", 10, 4m], ["SR-404", 5, 1m]);
            // Only the bad row counts as a failure; the valid SR-1 row counts as neither, and its
            // message says it was held back.
            Assert.Equal((0, 1), (refused.SuccessCount, refused.FailureCount));
            Assert.Equal(new[] { "Not posted: fix the other rows first.", "No item has this code. Import the items first." }, refused.Rows.Select(r => r.Message));
            // No ledger rows exist for SR items, so one bad row stopped the whole import.
            Assert.Empty(await OnHandAsync("SR-%"));

            // This time the single valid row posts 10 units of SR-1.
            await ImportAsync(["SR-1", 10, 4m]);
            // Importing the same 10 again throws instead of returning a result, and the message
            // reports no quantity change to post.
            var again = await Assert.ThrowsAnyAsync<Exception>(() => ImportAsync(["SR-1", 10, 4m]));
            Assert.Equal("No lines have any quantity change to post.", again.Message);
            // On hand stays at 10 rather than 20, so the repeated import added nothing.
            Assert.Equal(new[] { ("SR-1", 10m) }, await OnHandAsync("SR-%"));
        }

        [Fact]
        public async Task Account_balances_refuse_a_receivables_account_and_post_the_rest_in_one_journal_balanced_by_opening_equity()
        {
            _t.SignIn();
            var wizard = await WizardAsync(_t);
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            // The sheet names accounts by their number, so each fixture account id is turned into
            // its AccNumber.
            string Number(int id) => cn.ExecuteScalar<string>("SELECT AccNumber FROM TblAccount WHERE Id = @id", new { id });
            async Task<StartingDataImportResult> ImportAsync(params object?[][] rows)
            {
                var preview = await wizard.PreviewAsync("account-balances", ImportSetup.Workbook(["Account", "Debit", "Credit"], rows), "balances.xlsx");
                return await wizard.ImportAsync("account-balances", new StartingDataImportRequest
                {
                    UploadToken = preview.UploadToken, BranchId = 1, Date = DateTime.Today,
                    Columns = Columns(("AccNumber", "Account"), ("Debit", "Debit"), ("Credit", "Credit"))
                });
            }

            // Cash is accepted, but the receivables account is refused.
            var refused = await ImportAsync([Number(StockSetup.Cash), 5000m, null], [Number(StockSetup.Receivable), 300m, null]);
            // Document is null because nothing was posted.
            Assert.Equal((0, 1, null), (refused.SuccessCount, refused.FailureCount, refused.Document));
            // The refusal is reported on the second row, the receivables one.
            Assert.StartsWith("Receivables and payables", refused.Rows[1].Message);

            // Cash is debited 5000 and output VAT credited 1000, so the debits exceed the credits
            // by 4000.
            var posted = await ImportAsync([Number(StockSetup.Cash), 5000m, null], [Number(StockSetup.OutputVat), null, 1000m]);
            var journal = (await cn.QueryAsync<(int AccId, decimal Net)>(
                @"SELECT e.AccId, SUM(e.DrAmount - e.CrAmount) FROM TblJournalEntry e JOIN TblJournalVoucherMaster m ON m.Id = e.RefTrId
                  WHERE e.RefType = 'JournalVoucher' AND m.FullVchNo = @Document GROUP BY e.AccId ORDER BY e.AccId", new { posted.Document })).ToList();
            // Worked: 5000 − 1000 = 4000 left unbalanced is credited to opening equity as −4000.
            // Rows are ordered by AccId, so this order assumes Cash < OutputVat < OpeningEquity.
            Assert.Equal(new[] { (StockSetup.Cash, 5000m), (StockSetup.OutputVat, -1000m), (StockSetup.OpeningEquity, -4000m) }, journal);
            // The count reads 1: the refused attempt added nothing to it.
            Assert.Equal(1, (await wizard.GetInfoAsync()).Counts["account-balances"]);
        }

        // On-hand quantity per item code in the first warehouse, from the stock ledger.
        private async Task<List<(string ItemCode, decimal Qty)>> OnHandAsync(string codes)
        {
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            // Flow carries the direction of each ledger row, so Flow × BaseQty summed per code
            // gives the on-hand quantity in warehouse 1. An item with no ledger rows yields no row
            // at all, so an empty list means nothing was posted.
            return (await cn.QueryAsync<(string, decimal)>(
                @"SELECT i.ItemCode, SUM(l.Flow * l.BaseQty) FROM TblStockLedger l JOIN TblItem i ON i.ItemId = l.ItemId
                  WHERE l.WarehouseId = 1 AND i.ItemCode LIKE @codes GROUP BY i.ItemCode ORDER BY i.ItemCode", new { codes })).ToList();
        }
    }
}
