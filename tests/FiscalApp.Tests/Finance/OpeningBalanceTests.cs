/*
 * Imports customer and vendor opening balances through UpsertFromImportAsync and checks the action
 * each import reports and the journal it leaves. Repeating an import with the same amount is
 * Unchanged. A new amount is Updated in place, keeping the id and reporting the previous amount. A
 * customer balance debits receivables against opening equity, and a vendor balance credits
 * payables against it.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CustomerRepo;
using FiscalApp.Lib.Repositories.VendorRepo;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.VendorModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    // Customer and vendor opening balances as the migration tool posts them (UpsertFromImportAsync).
    [Collection("tenant")]
    public class OpeningBalanceTests
    {
        /// <summary>
        /// The payables account the vendor opening balance is credited to.
        /// </summary>
        private const int Payable = 48;
        private readonly TenantFixture _t;
        public OpeningBalanceTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_customer_opening_balance_debits_receivables_and_a_rerun_replaces_it_or_leaves_it()
        {
            var ctx = _t.SignIn();
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Opening balance customer");
            var repo = new CustomerOpeningBalanceRepository(ctx);
            // Each balance is built for the same customer, so repeated imports target the same
            // record.
            CustomerOpeningBalanceMaster Balance(decimal amount) => new()
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, CurrencyId = 5, ExchangeRate = 1,
                Amount = amount, Note = "Migrated", UserIdAdd = _t.Login.TenantAppUserId
            };

            var created = await repo.UpsertFromImportAsync(Balance(1500));
            Assert.Equal(OpeningBalanceImportAction.Created, created.Action);
            // Same customer and the same 1500 again, so nothing changes.
            Assert.Equal(OpeningBalanceImportAction.Unchanged, (await repo.UpsertFromImportAsync(Balance(1500))).Action);
            var updated = await repo.UpsertFromImportAsync(Balance(1800));
            // Worked: 1500 → 1800 reports Updated with previous amount 1500 and the id of the
            // first import.
            Assert.Equal((OpeningBalanceImportAction.Updated, 1500m, created.Id), (updated.Action, updated.PreviousAmount, updated.Id));

            // The journal under the first id holds 1800 in all, not 1500 + 1800, so the update
            // reposted rather than adding.
            var je = await Journal(ctx.ConnectionString, "CustomerOpeningBalance", created.Id);
            Assert.Equal(1800m, je[StockSetup.Receivable]);
            Assert.Equal(-1800m, je[StockSetup.OpeningEquity]);
        }

        [Fact]
        public async Task A_vendor_opening_balance_credits_payables_against_opening_equity()
        {
            var ctx = _t.SignIn();
            var vendorId = await StockSetup.NewClientAsync(ctx, 'V', "Opening balance vendor");

            var result = await new VendorOpeningBalanceRepository(ctx).UpsertFromImportAsync(new VendorOpeningBalanceMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, CurrencyId = 5, ExchangeRate = 1,
                Amount = 700, Note = "Migrated", UserIdAdd = _t.Login.TenantAppUserId
            });

            Assert.Equal(OpeningBalanceImportAction.Created, result.Action);
            var je = await Journal(ctx.ConnectionString, "VendorOpeningBalance", result.Id);
            // Worked: payables are credited 700 (−700 net) and opening equity is debited 700.
            Assert.Equal(-700m, je[Payable]);
            Assert.Equal(700m, je[StockSetup.OpeningEquity]);
        }

        // Net debit per account of one document's journal.
        private static async Task<Dictionary<int, decimal>> Journal(string cs, string refType, long? id)
        {
            // A null id matches no RefTrId in SQL, giving an empty dictionary, and the indexers
            // above would then throw KeyNotFoundException.
            using var cn = new MySqlConnection(cs);
            return (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @id GROUP BY AccId", new { refType, id }))
                .ToDictionary(r => r.AccId, r => r.Net);
        }
    }
}
