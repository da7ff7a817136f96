/*
 * Runs against MigratedFixture, where company 1's master data is already committed, and checks the
 * status counts and three opening-balance jobs. The jobs are customer and vendor balances, account
 * balances posted as one journal voucher, and opening stock posted as adjustments. Each job
 * follows the same order: check the new company, read a snapshot at the closing date, write a CSV
 * preview, then post at the opening date. Each job then reads and posts a second time, showing
 * that a repeat either changes nothing or replaces the earlier entry. All tests share one fixture,
 * so rows posted by one test stay in the tenant for the rest.
 */
using FiscalMigrationTool.OpeningBalances;
using FiscalMigrationTool.Ui;
using Xunit;

namespace FiscalApp.Tests.Migration
{
    // Status and the three opening-balance jobs, after company 1's master data was migrated for real.
    public class OpeningBalanceMigrationTests : IClassFixture<MigratedFixture>
    {
        /// <summary>
        /// Balances are read as of the last day of 2024 and posted on the next day, the first of
        /// 2025.
        /// </summary>
        private static readonly DateTime Closing = new(2024, 12, 31), Opening = new(2025, 1, 1);
        private readonly MigratedFixture _m;
        public OpeningBalanceMigrationTests(MigratedFixture m) => _m = m;

        /// <summary>
        /// Postings go to the first branch the signed-in login is allowed.
        /// </summary>
        private int BranchId => _m.Tenant.Login.AllowedBranches.First().BranchId;
        // previews go where the wizard puts them: reports/ beside the binary
        private string Preview(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "reports")).FullName, _m.OldDb + name);

        [Fact]
        public async Task Status_counts_each_stage_in_the_old_and_new_database_and_what_is_migrated()
        {
            var status = (await ConsoleWizard.ReadStatusAsync(_m.Profile()))!;

            // There is one count per stage, in catalog order. Only the last stage differs: 9 rows
            // in the old database, 8 migrated.
            Assert.Equal(new long?[] { 21, 4, 4, 5, 5, 4, 7, 9, 9 }, status.Select(s => s.InOldDb));
            Assert.Equal(new long[] { 21, 4, 4, 5, 5, 4, 7, 9, 8 }, status.Select(s => s.AlreadyMigrated));
            // The new database may hold more rows than were migrated, but never fewer.
            Assert.All(status, s => Assert.True(s.InNewDb >= s.AlreadyMigrated));
        }

        [Fact]
        public async Task Customer_and_vendor_balances_are_read_from_the_old_ledger_previewed_and_posted()
        {
            var migrator = new ClientOpeningBalanceMigrator(_m.Profile());
            // Null means the new company passes the check; the same two flags go to ReadAsync
            // below.
            Assert.Null(await migrator.CheckNewCompanyAsync(true, true));
            var snap = await migrator.ReadAsync(Closing, true, true);
            // These are the totals of the old receivable and payable accounts, plus 100 of
            // receivables not attached to any customer.
            Assert.Equal((1836.25m, 6637m, 100m), (snap.ReceivableAccountTotal, snap.PayableAccountTotal, snap.UnattachedAr));
            ConsoleWizard.WriteBalanceCsv(Preview("_balances.csv"), snap, Closing, Opening, posted: false);
            // The exact CSV fragment is matched, so the quoting of text fields and the formatting
            // of amounts are part of the check.
            Assert.Contains("\"C002\",\"Najd Clinics\",1011.25,1811.25", File.ReadAllText(Preview("_balances.csv")));

            // Only Ready rows are posted, and PostAsync writes each row's outcome into its
            // PostResult.
            var ready = snap.Rows.Where(r => r.Ready).ToList();
            await migrator.PostAsync(ready, Closing, Opening, BranchId);

            Assert.Equal(5, ready.Count(r => r.PostResult == "Created"));
            var again = (await migrator.ReadAsync(Closing, true, true)).Rows.Where(r => r.Ready).ToList();
            await migrator.PostAsync(again, Closing, Opening, BranchId);
            Assert.All(again, r => Assert.Equal("Unchanged", r.PostResult));   // posting again changes nothing
            // Vendor balances sum to 6637, the full payable total. Customer balances come to
            // 1506.25, less than the receivable account total of 1836.25.
            Assert.Equal(1506.25m, await _m.ScalarAsync<decimal>("SELECT SUM(Amount) FROM TblCustomerOpeningBalance WHERE Status = 1"));
            Assert.Equal(6637m, await _m.ScalarAsync<decimal>("SELECT SUM(Amount) FROM TblVendorOpeningBalance WHERE Status = 1"));
        }

        [Fact]
        public async Task Account_balances_post_one_journal_voucher_and_posting_again_replaces_it()
        {
            var migrator = new AccountOpeningBalanceMigrator(_m.Profile());
            Assert.Null(await migrator.CheckNewCompanyAsync());
            var snap = await migrator.ReadAsync(Closing, includeProfitAndLoss: false);
            // Six accounts are ready, and 12934.25 is the balancing amount.
            Assert.Equal((6, 12934.25m), (snap.Ready.Count(), snap.BalancingAmount));
            ConsoleWizard.WriteAccountBalanceCsv(Preview("_accounts.csv"), snap, Opening, null);
            Assert.Contains("Opening Balance Equity", File.ReadAllText(Preview("_accounts.csv")));

            var first = await migrator.PostAsync(snap, Opening, BranchId, replaceExisting: false);
            var again = await migrator.ReadAsync(Closing, includeProfitAndLoss: false);
            // The second read finds the first voucher by the number PostAsync returned.
            Assert.Equal(first, again.ExistingVoucher?.VchNo);
            // replaceExisting: true replaces that voucher and yields a new voucher number.
            var second = await migrator.PostAsync(again, Opening, BranchId, replaceExisting: true);

            Assert.NotEqual(first, second);
            // After replacing, only one voucher with the fixed reference is left at status 2.
            Assert.Equal(1, await _m.ScalarAsync<long>($"SELECT COUNT(*) FROM TblJournalVoucherMaster WHERE RefNumber = '{AccountOpeningBalanceMigrator.VoucherRef}' AND Status = 2"));
            // The replacement voucher has 7 lines: one for each of the 6 ready accounts plus one
            // more.
            Assert.Equal(7, await _m.ScalarAsync<long>($"SELECT COUNT(*) FROM TblJournalVoucherDetail d JOIN TblJournalVoucherMaster m ON m.Id = d.JournalVoucherId WHERE m.FullVchNo = '{second}'"));
        }

        [Fact]
        public async Task Opening_stock_maps_old_branches_to_a_warehouse_posts_adjustments_and_replaces_them()
        {
            var migrator = new OpeningStockMigrator(_m.Profile());
            Assert.Null(await migrator.CheckNewCompanyAsync());
            // The new company must have exactly one warehouse, or Single fails.
            var warehouse = Assert.Single(await migrator.ReadWarehousesAsync());
            // Every old branch is mapped to that warehouse before each post, as the wizard's
            // mapping step would leave it.
            async Task<StockSnapshot> ReadMappedAsync()
            {
                var s = await migrator.ReadAsync(Closing);
                foreach (var b in s.Branches) (b.WarehouseId, b.Warehouse, b.WarehouseBranchId) = (warehouse.Id, warehouse.Label, warehouse.BranchId);
                return s;
            }

            var snap = await ReadMappedAsync();
            Assert.Equal(2, snap.Branches.Count);
            // Rows with positive quantity are valued at 7000, and the preview also lists negative
            // stock.
            Assert.Equal(7000m, snap.Ready.Where(r => r.Qty > 0).Sum(r => r.Value));
            ConsoleWizard.WriteOpeningStockCsv(Preview("_stock.csv"), snap, Opening, null);
            Assert.Contains("Negative stock", File.ReadAllText(Preview("_stock.csv")));
            // Two old branches mapped to one warehouse produce a single adjustment.
            Assert.Single(await migrator.PostAsync(snap, Opening, replaceExisting: false));   // both branches into one warehouse

            var again = await ReadMappedAsync();
            Assert.Single(again.ExistingAdjustments);
            await migrator.PostAsync(again, Opening, replaceExisting: true);

            // BaseQty times Flow gives the net quantity of the ledger: 665 over all entries and 15
            // under the batch named for the opening date.
            Assert.Equal(665m, await _m.ScalarAsync<decimal>("SELECT SUM(BaseQty * Flow) FROM TblStockLedger"));
            Assert.Equal(15m, await _m.ScalarAsync<decimal>("SELECT SUM(BaseQty * Flow) FROM TblStockLedger WHERE BatchNumber = 'OB-20250101'"));
        }
    }
}
