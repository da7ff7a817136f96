/*
 * Checks the order rules of depreciation runs on one asset put in service three months back: a run
 * for two months back posts, the same month again and next month are refused, and after a run for
 * last month only that latest run can be undone. Once the latest is undone, the older run becomes
 * the latest and its undo is allowed. The category gets its own name because categories refuse a
 * duplicate name within the tenant.
 */
using FiscalApp.Lib.Repositories.AssetRepo;
using FiscalApp.Models.AssetModels;
using Xunit;

namespace FiscalApp.Tests.Assets
{
    [Collection("tenant")]
    public class DepreciationRuleTests
    {
        private readonly TenantFixture _t;
        public DepreciationRuleTests(TenantFixture t) => _t = t;

        private static readonly List<int> Branches = new() { 1 };
        /// <summary>
        /// Months back from the first of this month: MonthStart(0) is this month's first day,
        /// MonthStart(3) three months earlier, and MonthStart(-1) the first of next month.
        /// </summary>
        private static DateTime MonthStart(int monthsBack) => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-monthsBack);

        [Fact]
        public async Task A_posted_month_is_not_run_twice_a_future_month_not_at_all_and_only_the_latest_run_is_undone()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var runs = new AssetDepreciationRepository(ctx);
            await FixedAssetTests.ActiveAssetAsync(ctx, user, await FixedAssetTests.CategoryAsync(ctx, "Rule computers"), MonthStart(3));
            AssetDepreciationRunRequest Month(int back) => new() { RunMonth = MonthStart(back), UserId = user };

            // Posts the asset's months from its in-service month through the run month, here two
            // months at 100.
            var older = await runs.PostAsync(Month(2), Branches);
            // Nothing is left due for that month, so a second post of the same month fails.
            var again = await Assert.ThrowsAnyAsync<Exception>(() => runs.PostAsync(Month(2), Branches));
            Assert.Contains("no depreciation to post", again.Message);
            var future = await Assert.ThrowsAnyAsync<Exception>(() => runs.PostAsync(Month(-1), Branches));
            Assert.Contains("future month", future.Message);

            var latest = await runs.PostAsync(Month(1), Branches);
            var notLatest = await Assert.ThrowsAnyAsync<Exception>(() => runs.UndoAsync(older.Id, user));
            Assert.Contains("Only the latest", notLatest.Message);
            Assert.True(await runs.UndoAsync(latest.Id, user));
            Assert.True(await runs.UndoAsync(older.Id, user));
            // An undone run stays in the run list with status Undone.
            Assert.Equal(AssetDepreciationRunStatus.Undone, (await runs.GetRunsAsync(10)).Single(r => r.Id == older.Id).Status);
        }
    }
}
