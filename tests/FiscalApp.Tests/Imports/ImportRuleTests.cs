/*
 * Checks what the imports refuse and how they behave on a repeat. The cases are item rows with a
 * missing name or an unknown unit, a customer sheet with an unknown currency and a nameless new
 * customer, and a vendor opening-balance sheet with an unknown and a repeated vendor. Each import
 * is previewed and executed the way a host does, and the tenant database is counted or queried
 * before and after to show what was written. The item and customer tests upload the same sheet a
 * second time: existing codes are then updated, and an unchanged opening balance is not posted
 * again.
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
    // What the imports refuse, what the preview leaves alone, and what a second import of the same file does.
    [Collection("tenant")]
    public class ImportRuleTests
    {
        private readonly TenantFixture _t;
        public ImportRuleTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The item mappings every execute in the item test uses; no cost column is mapped.
        /// </summary>
        private static List<ColumnMapping> ItemColumns() => new()
        {
            new() { FieldKey = "ItemCode", ExcelColumnName = "Code" }, new() { FieldKey = "ItemName", ExcelColumnName = "Name" },
            new() { FieldKey = "BaseUnitCode", ExcelColumnName = "Unit" }, new() { FieldKey = "BaseSellPrice", ExcelColumnName = "Price" },
            new() { FieldKey = "ItemCategoryName", ExcelColumnName = "Category" },
        };

        [Fact]
        public async Task Item_rows_missing_a_name_or_naming_an_unknown_unit_are_refused_the_preview_writes_nothing_and_a_second_import_updates()
        {
            var ctx = _t.SignIn();
            var import = new ItemImportRepository(ctx, new UnitRepository(ctx), new MemoryCache(new MemoryCacheOptions()));
            var code = "IR-" + Guid.NewGuid().ToString("N")[..6];
            // A local function, so each upload gets a fresh stream of the same three rows: a valid
            // one, one with no name, and one with the unit CRATE.
            MemoryStream Sheet() => ImportSetup.Workbook(["Code", "Name", "Unit", "Price", "Category"],
                [code + "-1", "Rule washer", "PCS", 0.5m, "Rule parts"], [code + "-2", null, "PCS", 1m, "Rule parts"], [code + "-3", "Rule crate", "CRATE", 9m, "Rule parts"]);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Counted before the preview to show the preview adds no item.
            var itemCount = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblItem");

            var preview = await import.UploadAndPreviewAsync(Sheet(), "items.xlsx");
            Assert.Equal(itemCount, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblItem"));
            // Leaving out the unit mapping fails the whole execute with an exception rather than
            // row by row.
            await Assert.ThrowsAsync<InvalidOperationException>(() => import.ExecuteImportAsync(
                new ImportExecuteRequest { UploadToken = preview.UploadToken, Mappings = ItemColumns().Where(m => m.FieldKey != "BaseUnitCode").ToList() }, _t.Login.TenantAppUserId));

            // The same token is used again after the failed execute, so that failure did not use
            // the token up.
            var first = await import.ExecuteImportAsync(new ImportExecuteRequest { UploadToken = preview.UploadToken, Mappings = ItemColumns() }, _t.Login.TenantAppUserId);
            Assert.Equal(new[] { true, false, false }, first.Rows.Select(r => r.Success));
            Assert.Equal("Item Name is required.", first.Rows[1].ErrorMessage);
            Assert.Contains("'CRATE' was not found", first.Rows[2].ErrorMessage);
            // The unknown unit is reported, not created.
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblUnits WHERE Code = 'CRATE'"));

            // A second upload gives a new token for the same rows.
            preview = await import.UploadAndPreviewAsync(Sheet(), "items.xlsx");
            var second = await import.ExecuteImportAsync(new ImportExecuteRequest { UploadToken = preview.UploadToken, Mappings = ItemColumns() }, _t.Login.TenantAppUserId);
            // The first row now updates the item made in the first import; its error message is
            // shown if the assertion fails.
            Assert.True(second.Rows[0].Success && second.Rows[0].WasUpdate, second.Rows[0].ErrorMessage);
            // Only the -1 item exists, since the other two rows were refused both times.
            Assert.Equal(new[] { code + "-1" }, await cn.QueryAsync<string>("SELECT ItemCode FROM TblItem WHERE ItemCode LIKE @code", new { code = code + "%" }));
        }

        [Fact]
        public async Task A_new_customer_without_a_name_is_refused_an_unknown_currency_only_warned_and_a_second_import_changes_nothing()
        {
            var ctx = _t.SignIn();
            var import = ImportSetup.Clients(ctx);
            var code = "CR-" + Guid.NewGuid().ToString("N")[..6];
            // The first row names the currency XYZ and a balance of 500; the second has a code and
            // a balance but no name or currency.
            MemoryStream Sheet() => ImportSetup.Workbook(["Code", "Name", "Currency", "Balance"],
                [code + "-1", "Rule customer " + code, "XYZ", 500m], [code + "-2", null, null, 100m]);
            // A lambda, so each execute gets the same settings together with the upload token of
            // its own preview.
            var request = (string token) => new ClientImportExecuteRequest
            {
                UploadToken = token, DefaultBranchId = 1, UseCommonBranch = true, DefaultOpeningBalanceDate = DateTime.Today, UseCommonDate = true,
                Mappings = new()
                {
                    new() { FieldKey = "ClientCode", ExcelColumnName = "Code" }, new() { FieldKey = "ClientName", ExcelColumnName = "Name" },
                    new() { FieldKey = "CurrencyCode", ExcelColumnName = "Currency" }, new() { FieldKey = "OpeningBalanceAmount", ExcelColumnName = "Balance" },
                }
            };
            using var cn = new MySqlConnection(ctx.ConnectionString);
            var clientCount = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblClient");

            var preview = await import.UploadPreviewAsync(Sheet(), 'C');
            Assert.Equal(clientCount, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblClient"));
            // The unknown currency is only a warning, so row 0 still succeeds, while the nameless
            // new customer fails.
            var first = await import.ExecuteAsync(request(preview.UploadToken), 'C', _t.Login.TenantAppUserId);
            Assert.Equal(new[] { true, false }, first.Rows.Select(r => r.Success));
            Assert.Contains("Currency 'XYZ' not found", first.Rows[0].Warning);
            Assert.Contains("Client Name is required", first.Rows[1].ErrorMessage);

            preview = await import.UploadPreviewAsync(Sheet(), 'C');
            var second = await import.ExecuteAsync(request(preview.UploadToken), 'C', _t.Login.TenantAppUserId);
            // Repeating the file updates the customer and finds its 500 opening balance already
            // there, so the balance is marked Unchanged.
            Assert.Equal((true, true, OpeningBalanceImportAction.Unchanged), (second.Rows[0].Success, second.Rows[0].WasUpdate, second.Rows[0].OpeningBalanceAction));

            var clients = (await cn.QueryAsync<(int Id, int CurrencyId)>("SELECT Id, CurrencyId FROM TblClient WHERE ClientCode LIKE @code", new { code = code + "%" })).ToList();
            // Exactly one client has the prefix because the nameless row was refused both times.
            // Its currency id is the one the test expects, not one for XYZ.
            Assert.Equal(5, Assert.Single(clients).CurrencyId);
            // The receivable side sums to 500, not 1000, so the second import posted no second
            // balance.
            Assert.Equal(500m, await cn.ExecuteScalarAsync<decimal>(
                @"SELECT SUM(e.DrAmount - e.CrAmount) FROM TblJournalEntry e JOIN TblCustomerOpeningBalance b ON b.Id = e.RefTrId
                  WHERE e.RefType = 'CustomerOpeningBalance' AND b.CustomerId = @Id AND e.AccId = @Receivable", new { clients[0].Id, StockSetup.Receivable }));
        }

        [Fact]
        public async Task The_vendor_balance_import_refuses_an_unknown_vendor_and_a_vendor_listed_twice()
        {
            var ctx = _t.SignIn();
            var name = "Rule vendor " + Guid.NewGuid().ToString("N")[..6];
            // The vendor is created first; the balance import matches rows to vendors by name and
            // refuses a name it cannot find.
            var vendorId = await StockSetup.NewClientAsync(ctx, 'V', name);
            var import = ImportSetup.Clients(ctx);
            // The rows are this vendor with 700, a name no vendor has, and this vendor again with
            // 80.
            var preview = await import.UploadPreviewAsync(ImportSetup.Workbook(["Vendor", "Amount"], [name, 700m], ["No such vendor " + name, 50m], [name, 80m]), 'V');

            var result = await import.ImportOpeningBalancesBatchAsync(new OpeningBalanceImportRequest
            {
                UploadToken = preview.UploadToken, DefaultBranchId = 1, UseCommonBranch = true, DefaultDate = DateTime.Today, UseCommonDate = true,
                Mappings = new() { new() { FieldKey = "ClientName", ExcelColumnName = "Vendor" }, new() { FieldKey = "Amount", ExcelColumnName = "Amount" } }
            }, 'V', _t.Login.TenantAppUserId, 0, 100);

            // One balance is created and two rows fail.
            Assert.Equal((1, 2), (result.CreatedCount, result.FailureCount));
            Assert.StartsWith("No vendor named", result.Rows[1].Message);
            // The repeat points at the first listing by its sheet row, which the test expects to
            // be row 2, the first data row after the header.
            Assert.Contains("already appears on row 2", result.Rows[2].Message);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Only the 700 from the first listing is stored; the repeated 80 is not.
            Assert.Equal(new[] { 700m }, await cn.QueryAsync<decimal>("SELECT Amount FROM TblVendorOpeningBalance WHERE VendorId = @vendorId", new { vendorId }));
        }
    }
}
