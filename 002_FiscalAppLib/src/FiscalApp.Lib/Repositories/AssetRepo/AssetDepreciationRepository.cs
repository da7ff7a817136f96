/*
 * Posts periodic depreciation, or amortisation for prepaid items, from schedule lines already
 * stored per asset; it does not compute the amounts. Preview and posting read the same due-line
 * query: preview sums it per asset, while posting locks those lines inside a transaction, creates
 * a run, stamps the lines with the run id, writes a balanced journal, moves exhausted assets to
 * fully depreciated and logs the action before committing. Undo reverses only the newest posted
 * run of the same kind, and the run list flags that run as undoable. The per-asset journal view
 * rebuilds one asset's part of a run's shared journal from its stamped lines.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Depreciation runs: a run chooses the period; every un-posted schedule line for due
    /// periods within that month posts under ONE run — Dr each depreciation-expense account,
    /// Cr each accumulated-depreciation account.
    /// </summary>
    public class AssetDepreciationRepository : TransactionRepoBase, IAssetDepreciationRepository
    {
        public AssetDepreciationRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Moves to the first of the month, adds a month and steps back a day, so 15 Feb in a leap
        /// year gives 29 Feb and 31 Jan gives 31 Jan.
        /// </summary>
        private static DateTime MonthEnd(DateTime anyDay) =>
            new DateTime(anyDay.Year, anyDay.Month, 1).AddMonths(1).AddDays(-1);

        /// <summary>"Depreciation" / "Amortisation" — the word used in messages for the mode being run.</summary>
        private static string Charge(AssetKind kind) => kind == AssetKind.Prepaid ? "Amortisation" : "Depreciation";

        /// <summary>
        /// Row shape for DueLinesSql; property names match the column aliases, which is how Dapper
        /// maps each column.
        /// </summary>
        private class DueLine
        {
            public int LineId { get; set; }
            public int AssetId { get; set; }
            public DateTime PeriodStart { get; set; }
            public DateTime PeriodEnd { get; set; }
            public decimal Amount { get; set; }
            public decimal BookValue { get; set; }
            public string AssetCode { get; set; } = "";
            public string AssetName { get; set; } = "";
            public int BranchId { get; set; }
            public int AccIdAccumDep { get; set; }
            public int AccIdDepExpense { get; set; }
            public string? CategoryName { get; set; }
            public string? BranchName { get; set; }
        }

        /// <summary>
        /// A line is due when no run has claimed it, its period ends by the run month's last day,
        /// and its asset is Running, of the requested kind and in an allowed branch. The inner
        /// joins drop lines whose asset, category or branch row is absent. Sorting by asset code
        /// and then period start keeps each asset's lines in chronological order.
        /// </summary>
        private const string DueLinesSql = @"
SELECT l.`Id` AS LineId, l.`AssetId`, l.`PeriodStart`, l.`PeriodEnd`, l.`Amount`, l.`BookValue`,
       f.`AssetCode`, f.`Name` AS AssetName, f.`BranchId`, f.`AccIdAccumDep`, f.`AccIdDepExpense`,
       c.`Name` AS CategoryName, b.`Name` AS BranchName
FROM `TblAssetDepreciationLine` l
INNER JOIN `TblFixedAsset` f ON f.`Id` = l.`AssetId`
INNER JOIN `TblAssetCategory` c ON c.`Id` = f.`CategoryId`
INNER JOIN `TblBranch` b ON b.`Id` = f.`BranchId`
WHERE l.`RunId` IS NULL AND l.`PeriodEnd` <= @MonthEnd
  AND f.`Status` = @Running AND f.`BranchId` IN @BranchIds AND f.`Kind` = @Kind
ORDER BY f.`AssetCode`, l.`PeriodStart`";

        /// <summary>Due = schedule lines not yet covered by a run, period already ended and ≤ the run month.</summary>
        private async Task<List<DueLine>> DueLinesAsync(IDbConnection? cn, IDbTransaction? transaction, DateTime runMonth, List<int> branchIds, AssetKind kind)
        {
            // DefaultIfEmpty(0) keeps the IN list non-empty for Dapper's expansion. With no
            // connection the query runs through GetDataListAsync without a lock, which is the
            // preview path. With a connection it runs inside the caller's transaction and takes
            // row locks.
            var p = new { MonthEnd = MonthEnd(runMonth), Running = (int)AssetStatus.Running, BranchIds = branchIds.DefaultIfEmpty(0).ToList(), Kind = (int)kind };
            // FOR UPDATE on the posting path serialises two users posting the same month concurrently.
            return cn == null
                ? (await GetDataListAsync<DueLine>(DueLinesSql + ";", p)).ToList()
                : (await cn.QueryAsync<DueLine>(DueLinesSql + " FOR UPDATE;", p, transaction)).ToList();
        }

        /// <summary>
        /// Read-only. An empty branch list returns an empty list without querying. Example: three
        /// due lines of 100 each for January to March give Months 3, Amount 300, FromDate at the
        /// start of January, ToDate at the end of March, and BookValueAfter taken from the March
        /// line.
        /// </summary>
        public async Task<List<AssetDepreciationPreviewRow>> PreviewAsync(DateTime runMonth, List<int> branchIds, AssetKind kind = AssetKind.FixedAsset)
        {
            if (!branchIds.Any()) return new List<AssetDepreciationPreviewRow>();
            var due = await DueLinesAsync(null, null, runMonth, branchIds, kind);
            return due.GroupBy(l => l.AssetId).Select(g =>
            {
                // Code, name, category and branch come from the asset joins, so they are the same
                // on every line of the group.
                var first = g.First();
                return new AssetDepreciationPreviewRow
                {
                    AssetId = g.Key, AssetCode = first.AssetCode, AssetName = first.AssetName,
                    CategoryName = first.CategoryName, BranchName = first.BranchName,
                    Months = g.Count(), FromDate = g.Min(l => l.PeriodStart), ToDate = g.Max(l => l.PeriodEnd),
                    Amount = g.Sum(l => l.Amount),
                    BookValueAfter = g.OrderBy(l => l.PeriodEnd).Last().BookValue
                };
            }).ToList();
        }

        public async Task<AssetDepreciationRun> PostAsync(AssetDepreciationRunRequest request, List<int> branchIds, AssetKind kind = AssetKind.FixedAsset)
        {
            // Posting needs the Add right on the fixed-asset activity, and undo needs Delete.
            if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.FixedAsset, RightType.Add))
                throw new InvalidOperationException("User not authorized.");

            // Normalising to the 1st lets any day of the current month pass, while any later month
            // is rejected.
            var runMonth = new DateTime(request.RunMonth.Year, request.RunMonth.Month, 1);
            if (runMonth > new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1))
                throw new InvalidOperationException($"{Charge(kind)} cannot be posted for a future month.");
            if (!branchIds.Any()) throw new InvalidOperationException("You have no branch access.");

            // BeginTransaction needs an open connection, so the connection is opened first if the
            // helper returned it closed.
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Reading under the transaction's lock means the lines summed here are the same
                // ones stamped and journalled below. No due lines aborts the post before any run
                // row exists.
                var lines = await DueLinesAsync(cn, transaction, runMonth, branchIds, kind);
                if (!lines.Any())
                    throw new InvalidOperationException($"There is no {Charge(kind).ToLowerInvariant()} to post up to {runMonth:MMM yyyy}.");
                var total = lines.Sum(l => l.Amount);

                // The insert and LAST_INSERT_ID run on the same connection, so the id returned is
                // this run's. A blank or whitespace note is stored as NULL; otherwise it is
                // trimmed.
                var runId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblAssetDepreciationRun` (`Kind`, `RunMonth`, `TotalAmount`, `Status`, `Note`, `UserIdAdd`)
VALUES (@Kind, @RunMonth, @Total, @Posted, @Note, @UserId);
SELECT LAST_INSERT_ID();",
                    new
                    {
                        Kind = (int)kind,
                        RunMonth = runMonth, Total = total, Posted = (int)AssetDepreciationRunStatus.Posted,
                        Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note!.Trim(),
                        UserId = request.UserId
                    }, transaction);

                // Stamping RunId removes these lines from every later due query. It must come
                // before the status update below, which treats an asset as finished only when none
                // of its lines are left unstamped.
                await cn.ExecuteAsync("UPDATE `TblAssetDepreciationLine` SET `RunId` = @RunId WHERE `Id` IN @Ids;",
                    new { RunId = runId, Ids = lines.Select(l => l.LineId).ToList() }, transaction);

                // Every entry is dated on the run month's last day, even when catch-up lines
                // belong to earlier months.
                var postingDate = MonthEnd(runMonth);
                var narration = $"{Charge(kind)} {runMonth:MMM yyyy}";
                var journal = new List<JournalEntry>();
                // One debit and one credit of the same rounded amount per branch and account pair
                // keeps the journal balanced in each branch. Example: two branch-1 assets sharing
                // the same expense and accumulated accounts, charging 120 and 80, give one 200
                // debit and one 200 credit.
                foreach (var g in lines.GroupBy(l => (l.BranchId, l.AccIdDepExpense, l.AccIdAccumDep)))
                {
                    var amount = Math.Round(g.Sum(l => l.Amount), 4);
                    journal.Add(new JournalEntry { TranDate = postingDate, AccId = g.Key.AccIdDepExpense, DrAmount = amount, RefType = "AssetDepreciation", RefTrId = runId, Narration = narration, BranchId = g.Key.BranchId });
                    journal.Add(new JournalEntry { TranDate = postingDate, AccId = g.Key.AccIdAccumDep, CrAmount = amount, RefType = "AssetDepreciation", RefTrId = runId, Narration = narration, BranchId = g.Key.BranchId });
                }
                // The journal is written on the same connection and transaction, so a failure here
                // also discards the run and the line stamps.
                await PostJournalEntriesAsync1(cn, transaction, journal, false);

                // assets that are now fully depreciated leave the running pool
                await cn.ExecuteAsync(@"
UPDATE `TblFixedAsset` f SET f.`Status` = @Fully
WHERE f.`Id` IN @AssetIds AND f.`Status` = @Running
  AND NOT EXISTS (SELECT 1 FROM `TblAssetDepreciationLine` l WHERE l.`AssetId` = f.`Id` AND l.`RunId` IS NULL);",
                    new
                    {
                        Running = (int)AssetStatus.Running, Fully = (int)AssetStatus.FullyDepreciated,
                        AssetIds = lines.Select(l => l.AssetId).Distinct().ToList()
                    }, transaction);

                // The asset count in the log text and in the returned run is the number of
                // distinct assets, not the number of lines.
                await ActivityLogHelper.LogAsync(cn, transaction, "AssetDepreciation", runId, "Posted",
                    $"{narration} posted for {lines.Select(l => l.AssetId).Distinct().Count()} asset(s): {total:N2}.", request.UserId);
                transaction.Commit();

                return new AssetDepreciationRun { Id = runId, RunMonth = runMonth, TotalAmount = total, AssetCount = lines.Select(l => l.AssetId).Distinct().Count() };
            }
            catch (Exception ex)
            {
                // Rollback discards the run, the stamps, the journal and the status changes
                // together. The exception is rethrown with the same message and the original as
                // its inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UndoAsync(int runId, int userId, AssetKind kind = AssetKind.FixedAsset)
        {
            if (!await IsUserAuthorizeAsync(userId, AppActivity.FixedAsset, RightType.Delete))
                throw new InvalidOperationException("User not authorized.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // a run from the other pool must not be undone via this page
                var runKind = await cn.ExecuteScalarAsync<int?>("SELECT `Kind` FROM `TblAssetDepreciationRun` WHERE `Id` = @Id;", new { Id = runId }, transaction);
                // An unknown id yields null, which never equals the kind, so a missing run and a
                // run of the other kind give the same message.
                if (runKind != (int)kind) throw new InvalidOperationException("Run not found.");

                // The latest run is the highest Id among this kind's Posted runs, so runs unwind
                // newest first. Example: with runs 7 and 9 posted and run 10 undone, only 9 can be
                // undone.
                var latest = await cn.ExecuteScalarAsync<int?>("SELECT MAX(`Id`) FROM `TblAssetDepreciationRun` WHERE `Status` = @Posted AND `Kind` = @Kind;", new { Posted = (int)AssetDepreciationRunStatus.Posted, Kind = (int)kind }, transaction);
                if (latest != runId)
                    throw new InvalidOperationException($"Only the latest {Charge(kind).ToLowerInvariant()} run can be undone.");

                // refuse while any covered asset has been disposed after this run (its value is gone; unwinding blindly would corrupt the register)
                var blocked = (await cn.QueryAsync<string>(@"
SELECT DISTINCT f.`AssetCode` FROM `TblAssetDepreciationLine` l INNER JOIN `TblFixedAsset` f ON f.`Id` = l.`AssetId`
WHERE l.`RunId` = @RunId AND f.`Status` IN (@WrittenOff, @Sold);",
                    new { RunId = runId, WrittenOff = (int)AssetStatus.WrittenOff, Sold = (int)AssetStatus.Sold }, transaction)).ToList();
                // At most ten asset codes are named in the message.
                if (blocked.Any())
                    throw new InvalidOperationException(kind == AssetKind.Prepaid
                        ? "Prepaid expense(s) " + string.Join(", ", blocked.Take(10)) + " in this run were ended afterwards. Undo those first."
                        : "Asset(s) " + string.Join(", ", blocked.Take(10)) + " in this run were disposed afterwards. Undo those disposals first.");

                // The journal is located by the same RefType and run id that posting stamped on
                // it.
                await ClearJournalEntriesAsync(cn, transaction, "AssetDepreciation", runId, "undone");

                // Asset ids must be read before the stamps are cleared, because afterwards no line
                // links to this run.
                var assetIds = (await cn.QueryAsync<int>("SELECT DISTINCT `AssetId` FROM `TblAssetDepreciationLine` WHERE `RunId` = @RunId;", new { RunId = runId }, transaction)).ToList();
                // Clearing RunId makes these lines due again, so the next post picks them up.
                await cn.ExecuteAsync("UPDATE `TblAssetDepreciationLine` SET `RunId` = NULL WHERE `RunId` = @RunId;", new { RunId = runId }, transaction);
                // Only FullyDepreciated assets go back to Running. Other statuses are left
                // unchanged.
                if (assetIds.Any())
                    await cn.ExecuteAsync("UPDATE `TblFixedAsset` SET `Status` = @Running WHERE `Id` IN @Ids AND `Status` = @Fully;",
                        new { Running = (int)AssetStatus.Running, Fully = (int)AssetStatus.FullyDepreciated, Ids = assetIds }, transaction);

                // The run row is kept and marked Undone, so the previous Posted run becomes the
                // latest one that can be undone.
                await cn.ExecuteAsync("UPDATE `TblAssetDepreciationRun` SET `Status` = @Undone WHERE `Id` = @RunId;",
                    new { Undone = (int)AssetDepreciationRunStatus.Undone, RunId = runId }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "AssetDepreciation", runId, "Undone",
                    $"{Charge(kind)} run undone.", userId);
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<List<AssetDepreciationRun>> GetRunsAsync(int limit, AssetKind kind = AssetKind.FixedAsset)
        {
            SqlQuery = @"
SELECT r.*, u.`Name` AS UserName,
       (SELECT COUNT(DISTINCT l.`AssetId`) FROM `TblAssetDepreciationLine` l WHERE l.`RunId` = r.`Id`) AS AssetCount
FROM `TblAssetDepreciationRun` r
LEFT JOIN `TblAppUser` u ON u.`Id` = r.`UserIdAdd`
WHERE r.`Kind` = @Kind
ORDER BY r.`Id` DESC
LIMIT @Limit;";
            // The limit is clamped, so 0 becomes 1 and 1000 becomes 500.
            var rows = (await GetDataListAsync<AssetDepreciationRun>(SqlQuery, new { Limit = Math.Clamp(limit, 1, 500), Kind = (int)kind })).ToList();
            // This mirrors the undo rule over the fetched rows only. The rows are sorted newest
            // first, so the newest posted run is among them unless every returned row is undone.
            // With no posted row, Max gives null and no row is flagged.
            var maxPosted = rows.Where(r => r.Status == AssetDepreciationRunStatus.Posted).Select(r => (int?)r.Id).DefaultIfEmpty(null).Max();
            foreach (var r in rows) r.CanUndo = r.Id == maxPosted;
            return rows;
        }

        /// <summary>
        /// Row shape for the per-asset aggregate of one run.
        /// </summary>
        private class AssetShare
        {
            public decimal Amount { get; set; }
            public DateTime FromDate { get; set; }
            public DateTime ToDate { get; set; }
            public int Months { get; set; }
            public int AccIdDepExpense { get; set; }
            public int AccIdAccumDep { get; set; }
            public int Kind { get; set; }
            public string AssetCode { get; set; } = "";
        }

        /// <summary>
        /// Grouping by asset under a single-asset filter yields at most one row. An asset with no
        /// lines in the run gives an empty list.
        /// </summary>
        public async Task<List<JournalEntryRow>> GetAssetJournalShareAsync(int runId, int assetId)
        {
            using var cn = DapperConnection();
            var share = await cn.QueryFirstOrDefaultAsync<AssetShare>(@"
SELECT SUM(l.`Amount`) AS Amount, MIN(l.`PeriodStart`) AS FromDate, MAX(l.`PeriodEnd`) AS ToDate, COUNT(*) AS Months,
       f.`AssetCode`, f.`AccIdDepExpense`, f.`AccIdAccumDep`, f.`Kind`
FROM `TblAssetDepreciationLine` l
INNER JOIN `TblFixedAsset` f ON f.`Id` = l.`AssetId`
WHERE l.`RunId` = @RunId AND l.`AssetId` = @AssetId
GROUP BY f.`Id`;", new { RunId = runId, AssetId = assetId });
            if (share == null) return new List<JournalEntryRow>();

            // the run has ONE journal shared across all assets — compute this asset's slice
            var accounts = (await cn.QueryAsync<JournalEntryRow>(
                "SELECT `Id` AS AccId, `AccName`, `AccNumber` FROM `TblAccount` WHERE `Id` IN @Ids;",
                new { Ids = new[] { share.AccIdDepExpense, share.AccIdAccumDep } })).ToDictionary(a => a.AccId);
            // A multi-month slice shows a range, and a single month shows only its own month.
            var period = share.Months > 1 ? $"{share.FromDate:MMM yyyy} – {share.ToDate:MMM yyyy}" : $"{share.ToDate:MMM yyyy}";
            var narration = $"{Charge((AssetKind)share.Kind)} {period} — {share.AssetCode}";
            // The slice is dated at its last period end, which can differ from the run's posting
            // date at the run month's end.
            var amount = Math.Round(share.Amount, 4);
            return new List<JournalEntryRow>
            {
                Row(share.AccIdDepExpense, amount, 0), Row(share.AccIdAccumDep, 0, amount)
            };

            // An account missing from TblAccount shows an empty name and a null number instead of
            // throwing.
            JournalEntryRow Row(int accId, decimal dr, decimal cr) => new()
            {
                TranDate = share.ToDate, AccId = accId, AccName = accounts.TryGetValue(accId, out var a) ? a.AccName : "", AccNumber = accounts.TryGetValue(accId, out var n) ? n.AccNumber : null,
                DrAmount = dr, CrAmount = cr, Narration = narration
            };
        }
    }
}
