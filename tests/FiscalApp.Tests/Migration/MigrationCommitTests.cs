/*
 * Runs the migration tool for real twice over the MigrationFixture's data and checks per-stage
 * counts, the id map and a few converted values. The second run must find everything already
 * mapped, skip every row it reads and add nothing.
 */
using FiscalMigrationTool;
using Xunit;

namespace FiscalApp.Tests.Migration
{
    public class MigrationCommitTests : IClassFixture<MigrationFixture>
    {
        private readonly MigrationFixture _m;
        public MigrationCommitTests(MigrationFixture m) => _m = m;

        [Fact]
        public async Task A_real_run_commits_all_nine_stages_and_a_second_run_skips_what_is_mapped()
        {
            var (outcome, first) = await _m.RunAsync(dryRun: false);

            Assert.Equal(MigrationOutcome.Committed, outcome);
            Assert.All(first, r => Assert.Empty(r.Errors));
            Assert.Equal(new[] { 20, 3, 4, 4, 5, 4, 7, 9, 8 }, first.Select(r => r.Inserted));
            Assert.Equal(new[] { 1, 1, 0, 1, 0, 0, 0, 0, 0 }, first.Select(r => r.Reused));
            // Each inserted or reused row gets a map entry: 64 inserted plus 3 reused gives 67.
            Assert.Equal(67, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM MigrationIdMap"));
            Assert.Equal(0L, await _m.ScalarAsync<long>("SELECT IsActive FROM TblClientGroup WHERE Name = 'Schools(4)'"));   // inactive in the old database

            Assert.Equal("4,2", await _m.ScalarAsync<string>("SELECT GROUP_CONCAT(TypeId ORDER BY ItemCode) FROM TblItem WHERE ItemCode IN ('AST-001', 'PRT-001')"));   // asset -> FixedAsset, part -> Inventory
            var clients = await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblClient");
            var (again, second) = await _m.RunAsync(dryRun: false);
            Assert.Equal(MigrationOutcome.Committed, again);
            // For each stage, Skipped must equal Read, while Inserted and Reused are zero.
            Assert.All(second, r => Assert.Equal((r.Read, 0, 0), (r.Skipped, r.Inserted, r.Reused)));
            Assert.Equal(clients, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblClient"));
        }
    }
}
