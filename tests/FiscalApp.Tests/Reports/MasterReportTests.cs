/*
 * Adds an assembly item with gaps and two customers sharing a VAT number, then checks that
 * MasterReportRepository lists them and reports their issues. It also posts a rent expense between
 * two chart-of-accounts reads. Other tests in the collection post to the same accounts, so
 * balances are compared as changes from the first read, not as fixed amounts.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.MasterReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Finance;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class MasterReportTests
    {
        private readonly TenantFixture _t;
        public MasterReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Master_lists_show_new_items_clients_and_account_balances_and_flag_what_is_missing_or_duplicated()
        {
            var ctx = _t.SignIn();
            var reports = new MasterReportRepository(ctx);
            var filter = new MasterReportFilter();
            var branches = new List<int> { 1 };
            // an assembly item with no sell price, no cost and no BOM, and two customers of one VAT number with no contact details
            var kit = await StockSetup.NewItemAsync(ctx, "ASSEMBLY", configure: i => (i.TypeId, i.BaseSellPrice) = (ItemType.InventoryAssembly, 0));
            var tag = Guid.NewGuid().ToString("N")[..6];
            var first = await StockSetup.NewClientAsync(ctx, 'C', "Master list " + tag);
            var second = await StockSetup.NewClientAsync(ctx, 'C', "Master list twin " + tag);
            // A 15-digit number with 12 random digits makes a clash with other clients unlikely,
            // so the filters below find only these two.
            var vat = "100" + Random.Shared.NextInt64(100_000_000_000, 999_999_999_999);
            var clientRepo = new ClientRepository(ctx);
            // Each client is loaded, given the shared VAT number and a modifying user, and saved
            // back.
            foreach (var id in new[] { first, second })
            {
                var client = await clientRepo.GetByIdAsync(id);
                (client.VatRegNo, client.UserIdModify) = (vat, _t.Login.TenantAppUserId);
                Assert.True(await clientRepo.UpdateAsync(client));
            }
            // This snapshot is taken before the expense, so the later reads can be compared with
            // it.
            var before = await reports.GetChartOfAccountsAsync(filter, branches);
            var rent = before.Single(a => a.Id == FinanceSetup.Rent);
            var expensesGroup = before.Single(a => a.Id == rent.ParentId);

            var listed = (await reports.GetItemListAsync(filter)).Single(r => r.ItemId == kit.ItemId);
            // The tax names come from the item's defaults.
            Assert.Equal(("VAT 5%", "VAT 5%", 0m), (listed.SalesTaxName, listed.PurchaseTaxName, listed.BaseSellPrice));
            // The issues are sorted, so the comparison does not depend on the order the report
            // returns.
            Assert.Equal(new[] { "Assembly item without an active production BOM", "No cost: item cost is zero and no stock has been received with a cost", "Sell price is zero" },
                (await reports.GetItemIssuesAsync(filter)).Where(r => r.Id == kit.ItemId).Select(r => r.Issue).OrderBy(i => i));

            var clients = (await reports.GetClientListAsync('C', filter)).Where(c => c.VatRegNo == vat).ToList();
            Assert.Equal(new[] { first, second }, clients.Select(c => c.Id));
            var issues = (await reports.GetClientIssuesAsync('C', filter)).Where(r => r.Id == first).Select(r => r.Issue).ToList();
            Assert.Contains("No phone number", issues);
            // The duplicate-VAT issue names the other client that carries the number.
            Assert.Contains($"VAT number {vat} is also used by Master list twin {tag}", issues);
            // Clients of type 'C' are absent from the 'V' list.
            Assert.DoesNotContain(await reports.GetClientListAsync('V', filter), c => c.Id == first);

            // an expense lands on its account and rolls up into the group above it
            await FinanceSetup.ExpenseAsync(ctx, DateTime.Today, FinanceSetup.Rent, StockSetup.Cash, 150);
            var accounts = await reports.GetChartOfAccountsAsync(filter, branches);
            // The account's own balance grows by the 150 expense, and so does the rolled-up
            // balance of its parent group.
            Assert.Equal(rent.OwnBalance + 150, accounts.Single(a => a.Id == FinanceSetup.Rent).OwnBalance);
            Assert.Equal(expensesGroup.Balance + 150, accounts.Single(a => a.Id == rent.ParentId).Balance);
            Assert.Contains(await reports.GetWarehouseListAsync(filter, branches), w => w.Id == 1 && w.BranchName == "Dubai Branch" && w.UserCount >= 1);
        }
    }
}
