/*
 * Runs the item import and the customer import the way a host does. A workbook is built in memory
 * and uploaded for a preview, then executed with column mappings that tie each sheet header to an
 * import field. Results are checked on the returned counts and by querying the tenant database
 * directly with Dapper, including the journal lines a customer opening balance posts. Codes carry
 * a random suffix so that each run's rows can be found with a LIKE on that prefix.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Tests.Stock;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Imports
{
    // The item and customer/vendor imports as a host runs them: upload a workbook, map its columns, execute.
    [Collection("tenant")]
    public class ImportJobTests
    {
        private readonly TenantFixture _t;
        public ImportJobTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_item_sheet_is_previewed_mapped_and_imported_as_items()
        {
            var ctx = _t.SignIn();
            // The preview and the execute run on this one import instance and its memory cache;
            // the execute passes back the upload token the preview returned.
            var import = new ItemImportRepository(ctx, new UnitRepository(ctx), new MemoryCache(new MemoryCacheOptions()));
            var code = "IMP-" + Guid.NewGuid().ToString("N")[..6];
            // The first array is the header row; each later array is one data row in the same
            // column order.
            using var file = ImportSetup.Workbook(["Code", "Name", "Unit", "Price", "Group", "Cost"],
                [code + "-1", "Imported bolt", "PCS", 2.5m, "Imported hardware", 150m],
                [code + "-2", "Imported oil", "LTR", 18m, "Imported hardware", 60m]);

            var preview = await import.UploadAndPreviewAsync(file, "items.xlsx");
            // There are two data rows; the header row is not counted.
            Assert.Equal(2, preview.TotalRowCount);
            // The headers come back in sheet order, and these names are what the mappings below
            // refer to.
            Assert.Equal(new[] { "Code", "Name", "Unit", "Price", "Group", "Cost" }, preview.ExcelColumns);

            var result = await import.ExecuteImportAsync(new ImportExecuteRequest
            {
                UploadToken = preview.UploadToken,
                Mappings = new()
                {
                    new() { FieldKey = "ItemCode", ExcelColumnName = "Code" }, new() { FieldKey = "ItemName", ExcelColumnName = "Name" },
                    new() { FieldKey = "BaseUnitCode", ExcelColumnName = "Unit" }, new() { FieldKey = "BaseSellPrice", ExcelColumnName = "Price" },
                    new() { FieldKey = "ItemCategoryName", ExcelColumnName = "Group" }, new() { FieldKey = "BaseCostPrice", ExcelColumnName = "Cost" },
                }
            }, _t.Login.TenantAppUserId);

            Assert.Equal((2, 0), (result.SuccessCount, result.FailureCount));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Joining the unit and category tables checks that the unit code and group name were
            // resolved to rows there, not just stored as text.
            var items = (await cn.QueryAsync<(string ItemName, string Unit, decimal BaseSellPrice, string Category, decimal ItemCost)>(
                @"SELECT i.ItemName, u.Code, i.BaseSellPrice, c.Name, i.ItemCost FROM TblItem i JOIN TblUnits u ON u.Id = i.BaseUnitId
                  JOIN TblItemCategory c ON c.Id = i.CatId WHERE i.ItemCode LIKE @code ORDER BY i.ItemCode", new { code = code + "%" })).ToList();
            // Ordered by item code, so -1 (the bolt) comes before -2 (the oil).
            Assert.Equal(new[] { ("Imported bolt", "PCS", 2.5m, "Imported hardware", 150m), ("Imported oil", "LTR", 18m, "Imported hardware", 60m) }, items);
        }

        [Fact]
        public async Task A_customer_sheet_adds_the_customers_and_posts_their_opening_balances()
        {
            var ctx = _t.SignIn();
            var import = ImportSetup.Clients(ctx);
            var code = "IC-" + Guid.NewGuid().ToString("N")[..6];
            // The second customer has no phone and no balance, so only the first should get an
            // opening balance.
            using var file = ImportSetup.Workbook(["Code", "Customer", "Phone", "Opening balance"],
                [code + "-1", "Imported customer one " + code, "+971 4 555 0101", 1200m],
                [code + "-2", "Imported customer two " + code, null, null]);

            // 'C' selects customers here; the vendor test passes 'V'.
            var preview = await import.UploadPreviewAsync(file, 'C');
            var result = await import.ExecuteAsync(new ClientImportExecuteRequest
            {
                UploadToken = preview.UploadToken, DefaultBranchId = 1, UseCommonBranch = true, DefaultOpeningBalanceDate = DateTime.Today, UseCommonDate = true,
                Mappings = new()
                {
                    new() { FieldKey = "ClientCode", ExcelColumnName = "Code" }, new() { FieldKey = "ClientName", ExcelColumnName = "Customer" },
                    new() { FieldKey = "PhoneNo", ExcelColumnName = "Phone" }, new() { FieldKey = "OpeningBalanceAmount", ExcelColumnName = "Opening balance" },
                }
            }, 'C', _t.Login.TenantAppUserId);

            Assert.Equal((2, 0), (result.SuccessCount, result.FailureCount));
            Assert.Equal(OpeningBalanceImportAction.Created, result.Rows[0].OpeningBalanceAction);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            var clients = (await cn.QueryAsync<(int Id, string TypeCode, string PhoneNo)>(
                "SELECT Id, TypeCode, PhoneNo FROM TblClient WHERE ClientCode LIKE @code ORDER BY ClientCode", new { code = code + "%" })).ToList();
            // The empty phone cell is stored as null.
            Assert.Equal(new[] { ("C", "+971 4 555 0101"), ("C", (string)null!) }, clients.Select(c => (c.TypeCode, c.PhoneNo)));
            // Finds the 1200 opening balance of the first customer, whose id the journal lines
            // refer to.
            var balanceId = await cn.ExecuteScalarAsync<int>("SELECT Id FROM TblCustomerOpeningBalance WHERE CustomerId = @id AND Amount = 1200", new { id = clients[0].Id });
            var journal = (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'CustomerOpeningBalance' AND RefTrId = @balanceId GROUP BY AccId ORDER BY AccId",
                new { balanceId })).ToList();
            // The balance debits receivable 1200 and credits opening equity 1200, netting to zero.
            // The expected order assumes the receivable account's id sorts first.
            Assert.Equal(new[] { (StockSetup.Receivable, 1200m), (StockSetup.OpeningEquity, -1200m) }, journal);
        }
    }
}
