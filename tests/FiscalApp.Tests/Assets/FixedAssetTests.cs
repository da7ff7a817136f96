/*
 * Drives fixed assets and prepaid expenses through their repositories on a signed-in tenant:
 * categories, activation, disposal, depreciation runs, value additions, bill-made assets and
 * reports. Results are checked both through repository reads and by summing journal rows read
 * straight from the tenant database. The static helpers are shared with DepreciationRuleTests.
 * They find seeded chart accounts by number, add a category on those accounts, and add and
 * activate a 12-month asset of 1200, so 100 a month. Each test uses its own category name because
 * a duplicate name is refused.
 */
using Dapper;
using FiscalApp.Lib.Repositories.AssetRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Assets
{
    [Collection("tenant")]
    public class FixedAssetTests
    {
        private readonly TenantFixture _t;
        public FixedAssetTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The branch list passed to previews, runs, filters and reports; every asset here is added
        /// to branch 1, so it falls inside.
        /// </summary>
        private static readonly List<int> Branches = new() { 1 };
        private static DateTime MonthStart(int monthsBack) => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-monthsBack);

        // accounts of the seeded chart, by number
        internal static async Task<int> AccAsync(TenantContext ctx, string number)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Reads the tenant database directly with Dapper, bypassing the repositories.
            return await cn.ExecuteScalarAsync<int>("SELECT Id FROM TblAccount WHERE AccNumber = @number", new { number });
        }

        /// <summary>
        /// A prepaid category sets only an asset account (140001) and an expense account (620001).
        /// A fixed-asset category also sets accumulated depreciation (160003) and disposal loss
        /// (650001) beside 150004 and 630007. Both have a 12-month life.
        /// </summary>
        internal static async Task<int> CategoryAsync(TenantContext ctx, string name, AssetKind kind = AssetKind.FixedAsset)
        {
            var categories = new AssetCategoryRepository(ctx);
            var category = kind == AssetKind.Prepaid
                ? new AssetCategory { Kind = kind, Name = name, AccIdAsset = await AccAsync(ctx, "140001"), AccIdDepExpense = await AccAsync(ctx, "620001"), UsefulLifeMonths = 12, IsActive = true }
                : new AssetCategory
                {
                    Kind = kind, Name = name, AccIdAsset = await AccAsync(ctx, "150004"), AccIdAccumDep = await AccAsync(ctx, "160003"),
                    AccIdDepExpense = await AccAsync(ctx, "630007"), AccIdDisposalLoss = await AccAsync(ctx, "650001"), UsefulLifeMonths = 12, IsActive = true
                };
            Assert.True(await categories.AddAsync(category));
            // AddAsync returns only success, so the new id is read back by name; Single relies on
            // the name being unique in the tenant.
            return (await categories.GetAllAsync()).Single(c => c.Name == name).Id;
        }

        // a computer bought from the bank and put in service on the first of a month, 100 a month over a year
        internal static async Task<int> ActiveAssetAsync(TenantContext ctx, int userId, int categoryId, DateTime inService, decimal cost = 1200)
        {
            var assets = new FixedAssetRepository(ctx);
            // Put in service on the first of a month, the prorated first month is a whole month,
            // giving 1200 / 12 = 100 per month. Account 110003 is the one credited when the asset
            // is activated.
            var id = await assets.AddAsync(new FixedAsset
            {
                Kind = AssetKind.FixedAsset, Name = "Laptop", CategoryId = categoryId, BranchId = 1, PurchaseDate = inService, InServiceDate = inService,
                Cost = cost, UsefulLifeMonths = 12, FirstMonthRule = AssetFirstMonthRule.Prorated, AcqCreditAccId = await AccAsync(ctx, "110003"), UserIdAdd = userId
            });
            // Activation writes the monthly schedule and, for a manually added asset, the purchase
            // journal.
            Assert.True(await assets.ActivateAsync(id, userId));
            return id;
        }

        /// <summary>
        /// Net debit minus credit per account, with zero nets dropped. Debits come out positive and
        /// credits negative, and a journal that has been reversed or removed gives an empty
        /// dictionary.
        /// </summary>
        internal static async Task<Dictionary<int, decimal>> JournalAsync(TenantContext ctx, string refType, int refTrId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return (await cn.QueryAsync<(int AccId, decimal Net)>(
                    "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @refTrId GROUP BY AccId",
                    new { refType, refTrId }))
                .Where(r => r.Net != 0).ToDictionary(r => r.AccId, r => r.Net);
        }

        [Fact]
        public async Task An_asset_category_keeps_its_posting_accounts_and_refuses_a_duplicate_name_or_a_delete_in_use()
        {
            var ctx = _t.SignIn();
            var categories = new AssetCategoryRepository(ctx);
            var id = await CategoryAsync(ctx, "Office computers");
            var saved = (await categories.GetByIdAsync(id))!;
            // The depreciation method was never set on the category, yet it reads back as straight
            // line.
            Assert.Equal((await AccAsync(ctx, "160003"), DepreciationMethod.StraightLine, AssetKind.FixedAsset), (saved.AccIdAccumDep, saved.DepMethod, saved.Kind));

            saved.UsefulLifeMonths = 48;
            Assert.True(await categories.UpdateAsync(saved));
            Assert.Equal(48, (await categories.GetByIdAsync(id))!.UsefulLifeMonths);
            // The duplicate name alone causes the refusal; this category has no Kind set.
            await Assert.ThrowsAsync<InvalidOperationException>(() => categories.AddAsync(new AssetCategory
            {
                Name = "Office computers", AccIdAsset = saved.AccIdAsset, AccIdAccumDep = saved.AccIdAccumDep, AccIdDepExpense = saved.AccIdDepExpense, UsefulLifeMonths = 12
            }));

            await ActiveAssetAsync(ctx, _t.Login.TenantAppUserId, id, MonthStart(0));
            // The delete is refused only once an asset uses the category.
            var inUse = await Assert.ThrowsAsync<InvalidOperationException>(() => categories.DeleteAsync(id));
            Assert.Contains("in use", inUse.Message);
        }

        [Fact]
        public async Task An_asset_is_activated_with_its_schedule_and_purchase_journal_written_off_and_the_write_off_undone_and_a_prepaid_runs_the_same_way()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var assets = new FixedAssetRepository(ctx);
            var (asset, bank, loss) = (await AccAsync(ctx, "150004"), await AccAsync(ctx, "110003"), await AccAsync(ctx, "650001"));
            var id = await ActiveAssetAsync(ctx, user, await CategoryAsync(ctx, "Lifecycle computers"), MonthStart(0));

            var a = (await assets.GetByIdAsync(id))!;
            Assert.StartsWith("FA", a.AssetCode);
            Assert.Equal(AssetStatus.Active, a.Status);
            var schedule = await assets.GetScheduleAsync(id);
            // 12 monthly lines of 100, summing to the cost.
            Assert.Equal((12, 1200m), (schedule.Count, schedule.Sum(l => l.Amount)));
            // Activation debits the asset account and credits the bank by the full cost.
            Assert.Equal(new Dictionary<int, decimal> { [asset] = 1200, [bank] = -1200 }, await JournalAsync(ctx, "FixedAsset", id));

            // Nothing has been depreciated yet and there are no proceeds, so the whole cost of
            // 1200 moves from the asset account to disposal loss. The future schedule is cleared.
            Assert.True(await assets.DisposeAsync(new AssetDisposalRequest { AssetId = id, DisposalDate = DateTime.Today, UserId = user, Note = "Stolen" }));
            Assert.Equal(AssetStatus.WrittenOff, (await assets.GetByIdAsync(id))!.Status);
            Assert.Empty(await assets.GetScheduleAsync(id));
            Assert.Equal(new Dictionary<int, decimal> { [asset] = -1200, [loss] = 1200 }, await JournalAsync(ctx, "AssetDisposal", id));

            // The undo brings back Active status and all 12 schedule lines, and the disposal
            // journal nets to nothing.
            Assert.True(await assets.UndoDisposalAsync(id, user));
            Assert.Equal(AssetStatus.Active, (await assets.GetByIdAsync(id))!.Status);
            Assert.Equal(12, (await assets.GetScheduleAsync(id)).Count);
            Assert.Empty(await JournalAsync(ctx, "AssetDisposal", id));

            // a prepaid expense: rent paid ahead, spread over its category's months on the prepaid account
            var rent = await assets.AddAsync(new FixedAsset
            {
                Kind = AssetKind.PrepaidExpense, Name = "Warehouse rent", CategoryId = await CategoryAsync(ctx, "Prepaid rent", AssetKind.Prepaid), BranchId = 1,
                PurchaseDate = MonthStart(0), InServiceDate = MonthStart(0), Cost = 6000, UsefulLifeMonths = 12, AcqCreditAccId = bank, UserIdAdd = user
            });
            // Prepaid codes start with PP, where fixed assets start with FA.
            Assert.StartsWith("PP", (await assets.GetByIdAsync(rent))!.AssetCode);
            Assert.True(await assets.ActivateAsync(rent, user));
            Assert.Equal(6000m, (await assets.GetScheduleAsync(rent)).Sum(l => l.Amount));
            // A prepaid debits its category's prepaid account, 140001, rather than 150004.
            Assert.Equal(new Dictionary<int, decimal> { [await AccAsync(ctx, "140001")] = 6000, [bank] = -6000 }, await JournalAsync(ctx, "FixedAsset", rent));
        }

        [Fact]
        public async Task A_depreciation_run_posts_the_due_months_to_expense_and_accumulated_depreciation_and_its_undo_takes_them_back()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var runs = new AssetDepreciationRepository(ctx);
            // The asset is in service from three months back, so a run for last month covers three
            // months: 3 × 100 = 300, leaving a book value of 1200 − 300 = 900.
            var id = await ActiveAssetAsync(ctx, user, await CategoryAsync(ctx, "Run computers"), MonthStart(3));

            var preview = await runs.PreviewAsync(MonthStart(1), Branches);
            var mine = preview.Single(p => p.AssetId == id);
            Assert.Equal((3, 300m, 900m), (mine.Months, mine.Amount, mine.BookValueAfter));

            var run = await runs.PostAsync(new AssetDepreciationRunRequest { RunMonth = MonthStart(1), UserId = user }, Branches);
            // The run covers every due asset in the branch, including other tests' assets, so it
            // is compared with the preview total rather than with 300.
            Assert.Equal(preview.Sum(p => p.Amount), run.TotalAmount);
            var journal = await JournalAsync(ctx, "AssetDepreciation", run.Id);
            // The run debits depreciation expense and credits accumulated depreciation by its
            // total.
            Assert.Equal(run.TotalAmount, journal[await AccAsync(ctx, "630007")]);
            Assert.Equal(-run.TotalAmount, journal[await AccAsync(ctx, "160003")]);
            Assert.Equal(300m, (await new FixedAssetRepository(ctx).GetByIdAsync(id))!.AccumulatedDepreciation);
            Assert.True((await runs.GetRunsAsync(10)).Single(r => r.Id == run.Id).CanUndo);
            // This asset's share of the run is its two lines, expense and accumulated
            // depreciation.
            Assert.Equal(2, (await runs.GetAssetJournalShareAsync(run.Id, id)).Count);

            Assert.True(await runs.UndoAsync(run.Id, user));
            Assert.Empty(await JournalAsync(ctx, "AssetDepreciation", run.Id));
            // The undo removes the journal and brings accumulated depreciation back to zero.
            Assert.Equal(0m, (await new FixedAssetRepository(ctx).GetByIdAsync(id))!.AccumulatedDepreciation);
        }

        [Fact]
        public async Task A_value_added_to_an_asset_posts_against_its_offset_account_and_respreads_the_schedule_and_its_undo_restores_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var adjustments = new AssetAdjustmentRepository(ctx);
            var assets = new FixedAssetRepository(ctx);
            var (asset, bank) = (await AccAsync(ctx, "150004"), await AccAsync(ctx, "110003"));
            var id = await ActiveAssetAsync(ctx, user, await CategoryAsync(ctx, "Upgraded computers"), MonthStart(2));
            // The asset is in service from two months back, so the run for last month posts two
            // months, 200.
            await new AssetDepreciationRepository(ctx).PostAsync(new AssetDepreciationRunRequest { RunMonth = MonthStart(1), UserId = user }, Branches);

            var request = new AssetAdjustmentRequest
            {
                AssetId = id, Type = AssetAdjustmentType.AddValue, AdjDate = DateTime.Today, Amount = 600, ExtendMonths = 2, OffsetAccId = bank, Note = "Memory upgrade", UserId = user
            };
            var preview = await adjustments.PreviewAsync(request);
            // New cost 1200 + 600 = 1800 and new life 12 + 2 = 14 months, taking effect in the
            // current month.
            Assert.Equal((1800m, 14, MonthStart(0)), (preview.NewCost, preview.NewLifeMonths, preview.EffectiveMonth));

            var adjustmentId = await adjustments.PostAsync(request);
            // The added value debits the asset account against the chosen offset account, here the
            // bank.
            Assert.Equal(new Dictionary<int, decimal> { [asset] = 600, [bank] = -600 }, await JournalAsync(ctx, "AssetAdjustment", adjustmentId));
            Assert.Equal(1800m, (await assets.GetByIdAsync(id))!.Cost);
            // the two months posted stay as they were; the other 1600 is spread over the 12 months left
            var schedule = await assets.GetScheduleAsync(id);
            Assert.Equal((14, 1800m), (schedule.Count, schedule.Sum(l => l.Amount)));
            // 1600 / 12 = 133.333…, shown as 133.33. Twelve such lines make 1599.96, so the
            // remaining 0.04 must sit on some other line for the total to reach 1800.
            Assert.Equal(new[] { 100m, 100m, 133.33m }, schedule.Take(3).Select(l => l.Amount));
            Assert.Equal("Value addition", (await adjustments.GetByAssetAsync(id)).Single().TypeText);

            Assert.True(await adjustments.UndoAsync(adjustmentId, user));
            Assert.Empty(await JournalAsync(ctx, "AssetAdjustment", adjustmentId));
            // The undo restores the cost to 1200 and spreads the schedule back to that total.
            Assert.Equal(1200m, (await assets.GetByIdAsync(id))!.Cost);
            Assert.Equal(1200m, (await assets.GetScheduleAsync(id)).Sum(l => l.Amount));
        }

        [Fact]
        public async Task A_bill_for_a_fixed_asset_item_registers_a_draft_asset_and_a_corrected_bill_revises_the_active_asset()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var assets = new FixedAssetRepository(ctx);
            var categoryId = await CategoryAsync(ctx, "Billed computers");
            // An item of fixed-asset type linked to a category is what makes a saved bill register
            // a draft asset in that category.
            var item = await StockSetup.NewItemAsync(ctx, "FA", configure: i => { i.TypeId = ItemTypeValues.FixedAsset; i.AssetCategoryId = categoryId; });
            var bills = PurchaseSetup.Bills(ctx);
            var bill = PurchaseSetup.NewBill(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, qty: 1, rate: 1200);
            Assert.True(await bills.AddAsync(bill));

            var draft = (await assets.GetFilteredAsync(new FixedAssetFilter { Kind = AssetKind.FixedAsset, CategoryId = categoryId }, Branches)).Single();
            // The draft takes its cost from quantity × rate, 1 × 1200, and records the bill's
            // number as its source.
            Assert.Equal((AssetSourceType.FromPurchaseBill, AssetStatus.Draft, 1200m, bill.FullVchNo), (draft.SourceType, draft.Status, draft.Cost, draft.SourceBillNo));
            Assert.True(await assets.ActivateAsync(draft.Id, user));
            Assert.Empty(await JournalAsync(ctx, "FixedAsset", draft.Id));        // the bill has the cost in the books already
            var before = await assets.GetScheduleAsync(draft.Id);

            // the bill was for 1500: the asset's cost and whole schedule follow it
            var edit = await bills.GetByIdAsync(bill.Id);
            edit.Details[0].Rate = 1500;
            edit.AssetCorrectionMode = AssetCorrectionMode.Retrospective;
            edit.UserIdModify = user;
            // In retrospective mode, the corrected bill revises the already active asset and its
            // whole schedule.
            Assert.True(await bills.UpdateAsync(edit));
            Assert.Equal(1500m, (await assets.GetByIdAsync(draft.Id))!.Cost);
            // The bill's own journal debits the asset account with the corrected 1500.
            Assert.Equal(1500m, (await JournalAsync(ctx, "Bill", bill.Id))[await AccAsync(ctx, "150004")]);
            var after = await assets.GetScheduleAsync(draft.Id);
            // The schedule keeps its number of lines and is re-spread to the new cost.
            Assert.Equal((before.Count, 1500m), (after.Count, after.Sum(l => l.Amount)));
            // Every line scales by 1500 / 1200 = 1.25, so 100 becomes 125; the 0.01 margin allows
            // for rounding.
            Assert.True(Math.Abs(after[0].Amount - before[0].Amount * 1.25m) <= 0.01m);
            // The correction is logged as a single cost-correction adjustment on the asset.
            Assert.Equal(AssetAdjustmentType.CostCorrection, (await new AssetAdjustmentRepository(ctx).GetByAssetAsync(draft.Id)).Single().AdjType);
        }

        [Fact]
        public async Task The_asset_reports_show_cost_posted_depreciation_and_book_value_per_asset_month_and_category()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var categoryId = await CategoryAsync(ctx, "Reported computers");
            // A cost of 2400 over 12 months gives 200 a month. From two months back, the run for
            // last month posts 400, leaving a book value of 2000.
            var id = await ActiveAssetAsync(ctx, user, categoryId, MonthStart(2), 2400);
            await new AssetDepreciationRepository(ctx).PostAsync(new AssetDepreciationRunRequest { RunMonth = MonthStart(1), UserId = user }, Branches);

            var reports = new AssetReportRepository(ctx);
            // The period runs from the asset's purchase month through the last day of last month,
            // with balances taken as of today.
            var filter = new AssetReportFilter { Kind = AssetKind.FixedAsset, CategoryId = categoryId, AsOfDate = DateTime.Today, FromDate = MonthStart(2), ToDate = MonthStart(0).AddDays(-1) };
            var row = (await reports.GetRegisterAsync(filter, Branches)).Single(r => r.AssetId == id);
            Assert.Equal((2400m, 400m, 2000m, "Running"), (row.Cost, row.AccumulatedDepreciation, row.BookValue, row.StatusText));

            var months = (await reports.GetScheduleAsync(filter, Branches)).Single(r => r.AssetId == id);
            // The period covers the two posted months, 200 each.
            Assert.Equal(new List<decimal> { 200, 200 }, months.Months);

            var movement = (await reports.GetMovementAsync(filter, Branches)).Single(m => m.CategoryId == categoryId);
            // The asset was bought on the period's first day, so its cost counts as an addition in
            // the period, not as opening cost.
            Assert.Equal((0m, 2400m, 400m, 2000m), (movement.OpeningCost, movement.Additions, movement.DepreciationForPeriod, movement.ClosingBookValue));
        }
    }
}
