/*
 * Tests the chart of accounts through AccountRepository, on the company shared by the tenant
 * collection. It covers adding groups and ledger accounts one at a time or in batches, and the
 * level and path name taken from the parent. It also covers the rules on numbers and parent
 * groups, and how a posted journal voucher shows on the account, its groups, the ledger report and
 * the balance queries. Helpers look accounts up by number, split between the group list and the
 * ledger list. Find walks the tree from GetChartOfAccountsTreeAsync depth first.
 */
using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    /// <summary>
    /// In the xUnit collection named tenant, the TenantFixture comes from that collection, and
    /// these tests do not run in parallel with other classes in it.
    /// </summary>
    [Collection("tenant")]
    public class ChartOfAccountsTests
    {
        /// <summary>
        /// Account type ids passed as AccTypeId; a child must use its parent group's type.
        /// </summary>
        private const int Expense = 7, Income = 9;
        private readonly TenantFixture _t;
        public ChartOfAccountsTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Single throws when the number is missing or appears more than once, so a lookup also
        /// checks uniqueness.
        /// </summary>
        private static async Task<Account> GroupAsync(AccountRepository accounts, string number) =>
            (await accounts.GetAccountGroupsAsync()).Single(a => a.AccNumber == number);

        private static async Task<Account> LedgerAsync(AccountRepository accounts, string number) =>
            (await accounts.GetAccountsAsync()).Single(a => a.AccNumber == number);

        [Fact]
        public async Task A_group_takes_accounts_one_by_one_or_in_a_batch_and_the_chart_shows_them_under_it()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var accounts = new AccountRepository(ctx);
            var admin = await GroupAsync(accounts, "630000");

            Assert.True(await accounts.AddAsync(new Account
            {
                ParentId = admin.Id, AccTypeId = Expense, AccNumber = " 635000 ", AccName = "Marketing", IsGroup = true, UserIdCreated = user
            }));
            var marketing = await GroupAsync(accounts, "635000");
            // The level is one below the parent's, for example 3 under a level-2 group. The path
            // name comes out as "Marketing [Expense]", which also shows that the padded number was
            // trimmed.
            Assert.Equal((admin.AccountLevel + 1, "Marketing [Expense]"), (marketing.AccountLevel, marketing.FullPathName));

            // Three rows are sent; the blank one is skipped rather than refused, so 2 accounts are
            // created.
            Assert.Equal(2, await accounts.AddManyAsync(new AccountBulkCreateRequest
            {
                AccTypeId = Expense, ParentId = marketing.Id, UserId = user,
                Rows = { new() { AccNumber = "635001", AccName = "Advertising" }, new() { AccNumber = " ", AccName = "" }, new() { AccNumber = "635002", AccName = "Trade shows" } }
            }));
            var shows = await LedgerAsync(accounts, "635002");
            Assert.Equal(marketing.AccountLevel + 1, shows.AccountLevel);

            shows.AccName = "Exhibitions";
            shows.UserIdModified = user;
            Assert.True(await accounts.UpdateAsync(shows));
            // The renamed ledger appears among the group's children with its new name.
            Assert.Equal(new[] { "Advertising", "Exhibitions" }, (await accounts.GetByIdAsync(marketing.Id)).Children.Select(c => c.AccName).OrderBy(n => n));

            var node = Find(await accounts.GetChartOfAccountsTreeAsync(), "635000");
            Assert.Equal(new[] { "635001", "635002" }, node!.Children.Select(c => c.AccNumber).OrderBy(n => n));
            Assert.Equal("630000", node.ParentAccNumber);

            var advertising = await LedgerAsync(accounts, "635001");
            Assert.True(await accounts.DeleteAsync(advertising.Id));
            Assert.Single((await accounts.GetByIdAsync(marketing.Id)).Children);
        }

        /// <summary>
        /// Checks each node and then its children, depth first. Because Select is lazy, the search
        /// stops at the first match, and it returns null when nothing matches.
        /// </summary>
        private static Account? Find(IEnumerable<Account> nodes, string number) =>
            nodes.Select(n => n.AccNumber == number ? n : Find(n.Children, number)).FirstOrDefault(n => n != null);

        [Fact]
        public async Task Account_numbers_are_unique_and_an_account_sits_only_under_a_group_of_its_own_type()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var accounts = new AccountRepository(ctx);
            var rent = await GroupAsync(accounts, "620000");
            var electricity = await LedgerAsync(accounts, "620002");
            var sales = await GroupAsync(accounts, "410000");

            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.AddAsync(new Account
            {
                ParentId = rent.Id, AccTypeId = Expense, AccNumber = "620002", AccName = "Electricity again", UserIdCreated = user
            }));
            // The message names the account that already holds the number.
            Assert.Contains("already used by 'Electricity'", taken.Message);

            var batch = await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.AddManyAsync(new AccountBulkCreateRequest
            {
                AccTypeId = Expense, ParentId = rent.Id, UserId = user,
                Rows = { new() { AccNumber = "620101", AccName = "Cooling" }, new() { AccNumber = "620101", AccName = "Gas" }, new() { AccNumber = "620003", AccName = "Water 2" } }
            }));
            // Rows 1 and 2 repeat 620101 and row 3 reuses Water's number; both problems are
            // reported in one message.
            Assert.Contains("entered more than once (rows 1, 2)", batch.Message);
            Assert.Contains("620003 is already used by 'Water'", batch.Message);
            Assert.DoesNotContain(await accounts.GetAccountsAsync(), a => a.AccNumber == "620101");   // nothing of a bad batch is written

            // ThrowsAsync needs the exact type Exception here, not a subclass.
            var underLedger = await Assert.ThrowsAsync<Exception>(() => accounts.AddAsync(new Account
            {
                ParentId = electricity.Id, AccTypeId = Expense, AccNumber = "620201", AccName = "Street lights", UserIdCreated = user
            }));
            // A ledger account such as Electricity cannot be a parent; only groups can.
            Assert.Equal("Invalid Parent Group!!!", underLedger.Message);
            var otherType = await Assert.ThrowsAsync<Exception>(() => accounts.AddAsync(new Account
            {
                ParentId = sales.Id, AccTypeId = Expense, AccNumber = "410101", AccName = "Sales costs", UserIdCreated = user
            }));
            // An expense account under the income group is refused, and the message names the type
            // the parent requires.
            Assert.Contains("must be type: Income", otherType.Message);
            // The batch path keeps the same type rule: income rows under an expense group are
            // refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.AddManyAsync(new AccountBulkCreateRequest
            {
                AccTypeId = Income, ParentId = rent.Id, UserId = user, Rows = { new() { AccNumber = "620301", AccName = "Sublet income" } }
            }));
        }

        [Fact]
        public async Task An_account_with_postings_carries_its_balance_up_its_groups_and_cannot_be_deleted()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var accounts = new AccountRepository(ctx);
            var admin = await GroupAsync(accounts, "630000");
            Assert.True(await accounts.AddAsync(new Account { ParentId = admin.Id, AccTypeId = Expense, AccNumber = "630101", AccName = "Cleaning", UserIdCreated = user }));
            var cleaning = await LedgerAsync(accounts, "630101");
            var cash = await LedgerAsync(accounts, "110001");
            // The group's balance is read first and later checks compare against it, because the
            // shared company may already have postings under that group.
            var before = await accounts.GetCurrentBalanceAsync(admin.Id);

            // Debits Cleaning 150 and credits Cash 150, so the voucher balances.
            var jv = new JournalVoucherMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, CurrencyId = 5, ExchangeRate = 1, Status = JournalVoucherStatus.Posted,
                Narration = "Office cleaning", UserIdAdd = user,
                Details = new List<JournalVoucherDetail> { new() { AccId = cleaning.Id, DrAmount = 150, LineNo = 1 }, new() { AccId = cash.Id, CrAmount = 150, LineNo = 2 } }
            };
            Assert.True(await new JournalVoucherRepository(ctx).AddAsync(jv));

            Assert.Equal(150m, await accounts.GetCurrentBalanceAsync(cleaning.Id));
            // The 150 adds to the parent group's balance and to the tree node for that group.
            Assert.Equal(before + 150m, await accounts.GetCurrentBalanceAsync(admin.Id));
            Assert.Equal(before + 150m, Find(await accounts.GetChartOfAccountsTreeAsync(), "630000")!.AccBalance);
            var ledger = await accounts.GetAccountLedgerAsync(cleaning.Id, DateTime.Today.AddDays(-1), DateTime.Today);
            // Over the range from yesterday to today, the ledger opens at 0 and closes at 150 with
            // a single JV line.
            Assert.Equal((0m, 150m), (ledger.OpeningBalance, ledger.ClosingBalance));
            Assert.StartsWith("JV-", Assert.Single(ledger.Lines).FullVchNo);
            Assert.Equal(0m, await accounts.GetBalanceAsOfAsync(cleaning.Id, DateTime.Today.AddDays(-1)));
            var drCr = Assert.Single(await accounts.GetDrCrBalancesAsync(new[] { cleaning.Id }));
            // Cleaning grows on the debit side, and its balance is 150.
            Assert.Equal(("Debit", 150m), (drCr.ValueIncreaseBy, drCr.Balance));
            // With the voucher's reference type and id passed, the balance comes back 0, because
            // that voucher's own 150 is not counted.
            Assert.Equal(0m, Assert.Single(await accounts.GetDrCrBalancesAsync(new[] { cleaning.Id }, "JournalVoucher", jv.Id)).Balance);
            Assert.NotEmpty(await accounts.ExportLedgerToExcelAsync(cleaning.Id, DateTime.Today, DateTime.Today, null, null));

            // An account that has postings is refused deletion and stays in place.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.DeleteAsync(cleaning.Id));
            Assert.Contains("cannot be deleted", refused.Message);
            Assert.NotNull(await accounts.GetByIdAsync(cleaning.Id));
        }
    }
}
