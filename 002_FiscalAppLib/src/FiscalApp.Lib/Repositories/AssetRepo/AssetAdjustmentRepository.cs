/*
 * Records value additions and cost corrections to fixed assets and prepaids, posts their journal
 * effects, rewrites the depreciation schedule, and reverses the newest adjustment of an asset.
 * PostAsync and ApplyBillCostsAsync both go through PostCoreAsync, which locks the asset row and
 * then asks BuildPlanAsync for the new values, schedule and journal rows. It then writes the
 * adjustment record, journal rows, asset values and schedule, rebuilds affected run journals and
 * logs the change. PreviewAsync calls the same BuildPlanAsync without a transaction, so a preview
 * and a later post compute the same numbers. UndoAsync restores the old values, rebuilds the
 * schedule from the earlier adjustments and marks the record undone rather than deleting it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Database access and journal posting go through the base class members DapperConnection,
    /// PostJournalEntriesAsync1 and ClearJournalEntriesAsync; every write in this class is made
    /// inside a transaction that either this class or its caller owns.
    /// </summary>
    public class AssetAdjustmentRepository : TransactionRepoBase, IAssetAdjustmentRepository
    {
        /// <summary>
        /// Reference type stamped on the journal rows that an adjustment writes; UndoAsync clears
        /// rows by this type together with the adjustment id.
        /// </summary>
        private const string AdjustmentRefType = "AssetAdjustment";

        public AssetAdjustmentRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Newest adjustments come first, ordered by Id. The left joins keep an adjustment in the
        /// list even when its offset account or user row is missing; the joined name is then null.
        /// </summary>
        public async Task<List<AssetAdjustment>> GetByAssetAsync(int assetId)
        {
            SqlQuery = @"
SELECT a.*, acc.`AccName` AS OffsetAccName, u.`Name` AS UserName
FROM `TblAssetAdjustment` a
LEFT JOIN `TblAccount` acc ON acc.`Id` = a.`OffsetAccId`
LEFT JOIN `TblAppUser` u ON u.`Id` = a.`UserIdAdd`
WHERE a.`AssetId` = @AssetId
ORDER BY a.`Id` DESC;";
            return (await GetDataListAsync<AssetAdjustment>(SqlQuery, new { AssetId = assetId })).ToList();
        }

        /// <summary>
        /// Plain lookup by id with no join, so the offset account name and user name stay unset.
        /// </summary>
        public async Task<AssetAdjustment> GetByIdAsync(int id)
        {
            return await GetDataSingleAsync<AssetAdjustment>("SELECT * FROM `TblAssetAdjustment` WHERE `Id` = @Id;", new { Id = id });
        }

        // ---------------- Preview: what would this do -------------------------

        public async Task<AssetAdjustmentPreview> PreviewAsync(AssetAdjustmentRequest request)
        {
            // No transaction is passed and fromBill keeps its default of false, so the plan reads
            // without row locks and nothing is written; it is the same computation PostCoreAsync
            // runs.
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            var plan = await BuildPlanAsync(cn, null, request);
            return plan.Preview;
        }

        // ---------------- Post: add value / correct cost ----------------------

        private static AppActivity Activity(AssetKind kind) => kind == AssetKind.Prepaid ? AppActivity.Prepaids : AppActivity.Assets;

        /// <summary>
        /// The right is checked before any transaction starts. A missing asset gives a null kind,
        /// falls back to the fixed asset activity, and is then rejected inside the transaction when
        /// the asset fails to load.
        /// </summary>
        public async Task<int> PostAsync(AssetAdjustmentRequest request)
        {
            // Only the kind is needed here, to choose between the prepaid and asset rights checked
            // on the next step.
            var assetKind = await ExecuteScalarAsync<int?>("SELECT `Kind` FROM `TblFixedAsset` WHERE `Id` = @Id;",
                new { Id = request.AssetId });
            if (!await IsUserAuthorizeAsync(request.UserId, Activity((AssetKind)(assetKind ?? (int)AssetKind.FixedAsset)), RightType.DirectAddEdit))
                throw new InvalidOperationException("User not authorized.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // The adjustment record, journal rows, asset values and schedule are committed
            // together, so a failure at any step leaves none of them behind.
            using var transaction = cn.BeginTransaction();
            try
            {
                var postId = await PostCoreAsync(cn, transaction, request, false);
                transaction.Commit();
                return postId;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Rethrown as a plain Exception with the same message and the original as inner
                // exception, so callers that catch InvalidOperationException do not see this type.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>Called when a bill is edited: assets bought on its changed lines
        /// follow the new cost.</summary>
        public async Task ApplyBillCostsAsync(IDbConnection cn, IDbTransaction transaction, int billId,
            Dictionary<int, FixedAssetBillSync.ActiveAssetLine> before, AssetCorrectionMode mode, DateTime date, int userId)
        {
            // The caller owns the connection and transaction and must commit. The before argument
            // is the bill's active lines read before the edit; only lines present both before and
            // after with a different BaseCost are corrected, so added or removed lines are ignored
            // here.
            var after = await FixedAssetBillSync.ActiveLinesAsync(cn, transaction, billId);
            var changed = before.Values.Where(b => after.TryGetValue(b.DetailId, out var a) && a.BaseCost != b.BaseCost).ToList();
            // Returning here, before the rights check, lets bill edits that leave every line cost
            // alone go through without the asset right.
            if (changed.Count == 0) return;

            if (!await IsUserAuthorizeAsync(userId, AppActivity.Assets, RightType.DirectAddEdit))
                throw new InvalidOperationException("You are not authorized to correct fixed asset costs.");
            // The correction mode is checked once for the whole bill, before any asset is touched.
            if (mode is not (AssetCorrectionMode.DepRevision or AssetCorrectionMode.CatchUp))
                throw new InvalidOperationException("Choose how to correct past depreciation.");

            // The bill number becomes the Reference and part of the Note of every correction made
            // for this bill.
            var billNo = await cn.ExecuteScalarAsync<string>("SELECT `FullVchNo` FROM `TblBillMaster` WHERE `Id` = @Id;", new { Id = billId }, transaction);

            foreach (var b in changed)
            {
                // Signed change of the line cost: positive when the bill line went up, negative
                // when it went down.
                var diff = after[b.DetailId].BaseCost - b.BaseCost;
                // Spread evenly across the bill line's copies.
                var assets = (await cn.QueryAsync<FixedAsset>(
                    "SELECT * FROM `TblFixedAsset` WHERE `SourceBillDetailId` = @Id ORDER BY `Id` FOR UPDATE;",
                    new { Id = b.DetailId }, transaction)).ToList();
                // Each copy gets the rounded even share and the last one takes the remainder, so
                // the shares add up to diff exactly. Example: diff 100 over 3 assets gives 33.33,
                // 33.33 and 100 - 66.66 = 33.34.
                var each = Math.Round(diff / assets.Count, 2);
                for (var i = 0; i < assets.Count; i++)
                {
                    var a = assets[i];
                    var share = i == assets.Count - 1 ? diff - each * (assets.Count - 1) : each;
                    // A zero share can happen when rounding leaves nothing for a copy; no record
                    // is written for it.
                    if (share == 0) continue;
                    // Cost must stay above zero; a zero or negative result stops the whole bill
                    // edit since the caller's transaction is not committed.
                    if (a.Cost + share <= 0)
                        throw new InvalidOperationException($"The new amount would leave fixed asset {a.AssetCode} with no cost.");

                    // EnsureActive rejects draft assets in BuildPlanAsync, so drafts get their
                    // cost changed in place with no adjustment record or journal.
                    if (a.Status == AssetStatus.Draft)
                    {
                        await cn.ExecuteAsync("UPDATE `TblFixedAsset` SET `Cost` = `Cost` + @Share, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                            new { Share = share, UserId = userId, Id = a.Id }, transaction);
                        continue;
                    }

                    // fromBill true makes BuildPlanAsync treat the bill's own entries as carrying
                    // the cost change, so no asset and offset pair is written; the residual value
                    // is kept as it is.
                    await PostCoreAsync(cn, transaction, new AssetAdjustmentRequest
                    {
                        AssetId = a.Id,
                        Type = AssetAdjustmentType.CostCorrection,
                        Mode = mode,
                        AdjDate = date,
                        NewCost = a.Cost + share,
                        NewResidual = a.ResidualValue,
                        ChangeSourceEntry = true,
                        Reference = billNo,
                        Note = $"Bill {billNo} edited",
                        UserId = userId
                    }, fromBill: true);
                }
            }
        }

        /// <summary>
        /// Result of BuildPlanAsync, carried to PreviewAsync, which reads only Preview, and to
        /// PostCoreAsync, which writes the rest.
        /// </summary>
        private sealed class Plan
        {
            /// <summary>
            /// The asset as loaded before the change, with its old cost, residual and life.
            /// </summary>
            public FixedAsset Asset;
            /// <summary>
            /// The stored depreciation lines, ordered by PeriodStart, posted and unposted;
            /// ApplyScheduleAsync compares them with Schedule.
            /// </summary>
            public List<AssetDepreciationLine> Lines = new();
            /// <summary>
            /// The whole new schedule, posted months included; ApplyScheduleAsync updates posted
            /// lines from it and inserts the rest.
            /// </summary>
            public List<AssetDepreciationLine> Schedule = new();
            /// <summary>
            /// Built with old and new values but not yet saved; its Id is zero until PostCoreAsync
            /// inserts it.
            /// </summary>
            public AssetAdjustment Adjustment;
            public AssetAdjustmentPreview Preview = new();
            // For a cost correction of an asset with a source journal: the new entry rows.
            public List<JournalEntry> AcquisitionRows;
            /// <summary>
            /// True when a bill edit, a prepaid source or the purchase journal carries the cost
            /// difference, which stops PostCoreAsync from writing its own asset and offset pair.
            /// </summary>
            public bool SourceChanged;
        }

        /// <summary>
        /// Runs inside the caller's transaction and never commits. Order matters: record first so
        /// its Id can go on the journal rows, then journals, asset values, schedule, run journals
        /// and the log.
        /// </summary>
        private async Task<int> PostCoreAsync(IDbConnection cn, IDbTransaction transaction, AssetAdjustmentRequest request, bool fromBill)
        {
            // Locks the asset row before the plan reads it, so a concurrent post of the same asset
            // waits and then plans from the values this one leaves behind.
            await cn.ExecuteAsync("SELECT `Id` FROM `TblFixedAsset` WHERE `Id` = @Id FOR UPDATE;", new { Id = request.AssetId }, transaction);
            var plan = await BuildPlanAsync(cn, transaction, request, fromBill);
            var adj = plan.Adjustment;
            var asset = plan.Asset;

            // 1. The adjustment record.
            adj.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblAssetAdjustment`
(`AssetId`, `AdjType`, `Mode`, `AdjDate`, `Amount`, `OldCost`, `NewCost`, `OldResidual`, `NewResidual`, `OldLifeMonths`, `NewLifeMonths`,
 `DepAdjustment`, `OffsetAccId`, `EffectiveMonth`, `Reference`, `Note`, `Status`, `UserIdAdd`)
VALUES
(@AssetId, @AdjType, @Mode, @AdjDate, @Amount, @OldCost, @NewCost, @OldResidual, @NewResidual, @OldLifeMonths, @NewLifeMonths,
 @DepAdjustment, @OffsetAccId, @EffectiveMonth, @Reference, @Note, @Status, @UserIdAdd);
SELECT LAST_INSERT_ID();",
                new
                {
                    adj.AssetId, AdjType = (int)adj.AdjType, Mode = (int)adj.Mode, adj.AdjDate, adj.Amount, adj.OldCost, adj.NewCost,
                    adj.OldResidual, adj.NewResidual, adj.OldLifeMonths, adj.NewLifeMonths, adj.DepAdjustment,
                    adj.OffsetAccId, adj.EffectiveMonth, adj.Reference, adj.Note, Status = (int)AssetAdjustmentStatus.Posted, adj.UserIdAdd
                }, transaction);

            // The same narration goes on the value rows and, with a suffix, on the catch-up rows.
            var narration = $"{adj.TypeText} of fixed asset {asset.AssetCode} - {asset.Name}";
            var rows = new List<JournalEntry>();

            // 2. Acquisition / source change entry.
            if (plan.AcquisitionRows != null)
                await PostJournalEntriesAsync1(cn, transaction, plan.AcquisitionRows, false);
            else if (adj.Amount != 0 && !plan.SourceChanged)
            {
                // Row puts a positive amount on the debit side and a negative one on the credit
                // side. Example: Amount -200 credits the asset account 200 and debits the offset
                // account 200.
                rows.Add(Row(asset, adj, asset.AccIdAsset, adj.Amount, narration));
                rows.Add(Row(asset, adj, adj.OffsetAccId, -adj.Amount, narration));
            }

            // DepAdjustment is only set in catch-up mode. A positive value charges more
            // depreciation (expense debit, accumulated credit); a negative one reverses some
            // through the same two rows with the sides swapped.
            if (adj.DepAdjustment != 0)
            {
                var depNarr = narration + (asset.Kind == AssetKind.Prepaid ? " - amortisation catch-up" : " - depreciation catch-up");
                rows.Add(Row(asset, adj, asset.AccIdDepExpense, adj.DepAdjustment, depNarr));
                rows.Add(Row(asset, adj, asset.AccIdAccumDep, -adj.DepAdjustment, depNarr));
            }
            // All rows built above for this adjustment are posted in one call with the
            // adjustment's date and reference.
            await PostJournalEntriesAsync1(cn, transaction, rows, false);

            // 3. Asset values.
            await SaveAssetValuesAsync(cn, transaction, asset.Id, adj.NewCost, adj.NewResidual, adj.NewLifeMonths, request.UserId);

            // 4. Schedule: changed posted runs first, then the new unposted schedule.
            var runIds = await ApplyScheduleAsync(cn, transaction, asset.Id, plan.Lines, plan.Schedule);
            // Only runs whose posted line amounts changed are listed, and their journals are
            // rebuilt from the updated lines.
            await RebuildRunJournalsAsync(cn, transaction, runIds);

            // Cost changed means the purchase may now be over- or under-covered by its
            // prepaid schedule.
            if (asset.SourceType == AssetSourceType.PrepaidExpense)
                await PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, asset.SourceRefType, asset.SourceRefTrId!.Value);

            // 5. History line.
            await ActivityLogHelper.LogAsync(cn, transaction, "FixedAsset", asset.Id,
                adj.AdjType == AssetAdjustmentType.AddValue ? "ValueAdded" : "CostCorrected",
                $"{adj.TypeText}: cost {adj.OldCost:N2} → {adj.NewCost:N2}" +
                (adj.NewResidual != adj.OldResidual ? $", residual {adj.OldResidual:N2} → {adj.NewResidual:N2}" : "") +
                (adj.NewLifeMonths != adj.OldLifeMonths ? $", life {adj.OldLifeMonths} → {adj.NewLifeMonths} months" : "") +
                (adj.DepAdjustment != 0 ? $", depreciation catch-up {adj.DepAdjustment:N2}" : "") +
                (runIds.Any() ? $", {runIds.Count} depreciation run(s) re-posted" : "") +
                (plan.SourceChanged ? (fromBill ? $", bill {adj.Reference} edited" : ", purchase journal changed") : "") + ".", request.UserId);
            // The new adjustment id, which PostAsync returns to its caller.
            return adj.Id;
        }

        // ---------------- Undo: only the latest adjustment --------------------

        public async Task<bool> UndoAsync(int id, int userId)
        {
            // The kind is read through the adjustment, only to choose which right to check; an
            // unknown id falls back to the fixed asset activity and fails to load inside the
            // transaction.
            var assetKind = await ExecuteScalarAsync<int?>(
                "SELECT f.`Kind` FROM `TblAssetAdjustment` a INNER JOIN `TblFixedAsset` f ON f.`Id` = a.`AssetId` WHERE a.`Id` = @Id;",
                new { Id = id });
            // The same rights check as PostAsync, made before the transaction opens.
            if (!await IsUserAuthorizeAsync(userId, Activity((AssetKind)(assetKind ?? (int)AssetKind.FixedAsset)), RightType.DirectAddEdit))
                throw new InvalidOperationException("User not authorized.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Read inside the transaction so the status check that follows sees the current
                // row.
                var adj = await cn.QuerySingleOrDefaultAsync<AssetAdjustment>("SELECT * FROM `TblAssetAdjustment` WHERE `Id` = @Id;", new { Id = id }, transaction)
                          ?? throw new InvalidOperationException("Adjustment not found.");
                // Undone adjustments stay in the table with a changed status, so a second undo of
                // the same id is refused here.
                if (adj.Status != AssetAdjustmentStatus.Posted)
                    throw new InvalidOperationException("This adjustment is already undone.");

                // Same row lock as PostCoreAsync, taken before the asset and its lines are read.
                await cn.ExecuteAsync("SELECT `Id` FROM `TblFixedAsset` WHERE `Id` = @Id FOR UPDATE;", new { Id = adj.AssetId }, transaction);
                var asset = await LoadAssetAsync(cn, transaction, adj.AssetId);
                // An asset that has been disposed or has ended cannot have an adjustment undone
                // until that is undone first.
                EnsureActive(asset);
                var adjustments = await ActiveAdjustmentsAsync(cn, transaction, asset.Id);
                // The list holds only posted adjustments ordered by Id and includes this one, so
                // Last() exists and must be this adjustment.
                if (adjustments.Last().Id != adj.Id)
                    throw new InvalidOperationException("Only the latest adjustment of this asset can be undone.");

                // The stored lines are needed both to keep early months in catch-up mode and for
                // ApplyScheduleAsync to compare posted lines.
                var lines = await LinesAsync(cn, transaction, asset.Id);
                // Every active adjustment except the one being undone.
                var earlier = adjustments.Take(adjustments.Count - 1).ToList();
                // The asset is set back to this adjustment's old cost, residual and life, and the
                // earlier adjustments are replayed on it, giving the schedule as if this
                // adjustment had never been made.
                var replayed = AssetDepreciationEngine.Replay(
                    AssetDepreciationEngine.WithValues(asset, (adj.OldCost, adj.OldResidual, adj.OldLifeMonths)), earlier);

                List<AssetDepreciationLine> schedule;
                // A revision rewrote posted months too, so the replayed schedule replaces
                // everything, and ApplyScheduleAsync rewrites the posted lines and lists their
                // runs for rebuilding.
                if (adj.Mode == AssetCorrectionMode.DepRevision)
                    schedule = replayed;
                else
                {
                    // A catch-up left earlier posted months alone, but months from its effective
                    // month were posted with the new value; those runs must be undone before the
                    // old values can be restored.
                    if (lines.Any(l => l.IsPosted && AssetDepreciationEngine.MonthOf(l.PeriodStart) >= adj.EffectiveMonth))
                        throw new InvalidOperationException($"Depreciation from {adj.EffectiveMonth:MMM yyyy} is already posted with the new value. Undo those depreciation runs first.");
                    // Months before the adjustment keep their lines; from there on the old values apply.
                    schedule = lines.Where(l => AssetDepreciationEngine.MonthOf(l.PeriodStart) < adj.EffectiveMonth)
                        .Concat(replayed.Where(l => AssetDepreciationEngine.MonthOf(l.PeriodStart) >= adj.EffectiveMonth))
                        .ToList();
                    // The kept lines and the replayed lines carry line numbers from different
                    // schedules, so they are numbered again by date.
                    Renumber(schedule);
                }

                // Removes the asset and offset pair and any catch-up rows that this adjustment
                // posted.
                await ClearJournalEntriesAsync(cn, transaction, AdjustmentRefType, adj.Id, "undone");

                // A bill-sourced cost change lives in the bill's entries, so it can only be
                // reversed by editing the bill; throwing here rolls back the cleared rows as well.
                if (ChangedAcquisitionEntry(asset, adj) && asset.SourceType == AssetSourceType.Bill)
                    throw new InvalidOperationException($"This correction came from editing bill {adj.Reference}. Edit the bill again to change the cost.");
                // For a manual source the purchase journal was shifted by Amount, so it is shifted
                // back by -Amount and posted again. A prepaid source matches neither branch and is
                // checked by the guard further down.
                if (ChangedAcquisitionEntry(asset, adj) && asset.SourceType == AssetSourceType.Manual)
                {
                    var acquisitionRows = await AcquisitionRowsAsync(cn, transaction, asset, -adj.Amount)
                                          ?? throw new InvalidOperationException("The purchase journal of this asset was not found.");
                    await PostJournalEntriesAsync1(cn, transaction, acquisitionRows, false);
                }

                // Puts the asset back to the cost, residual and life it had before this
                // adjustment.
                await SaveAssetValuesAsync(cn, transaction, asset.Id, adj.OldCost, adj.OldResidual, adj.OldLifeMonths, userId);
                // Lines are the stored ones read above and schedule the rebuilt one; posted lines
                // are updated and the unposted part replaced.
                var runIds = await ApplyScheduleAsync(cn, transaction, asset.Id, lines, schedule);
                await RebuildRunJournalsAsync(cn, transaction, runIds);

                // Marked undone rather than deleted, so it drops out of ActiveAdjustmentsAsync and
                // stays in the history list.
                await cn.ExecuteAsync("UPDATE `TblAssetAdjustment` SET `Status` = @Undone WHERE `Id` = @Id;",
                    new { Undone = (int)AssetAdjustmentStatus.Undone, Id = adj.Id }, transaction);

                if (asset.SourceType == AssetSourceType.PrepaidExpense)
                    await PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, asset.SourceRefType, asset.SourceRefTrId!.Value);

                // The log line names the date of the undone adjustment and how many runs were
                // re-posted.
                await ActivityLogHelper.LogAsync(cn, transaction, "FixedAsset", asset.Id, "AdjustmentUndone",
                    $"{adj.TypeText} of {adj.AdjDate:dd/MM/yyyy} undone: cost back to {adj.OldCost:N2}" +
                    (runIds.Any() ? $", {runIds.Count} depreciation run(s) re-posted" : "") + ".", userId);

                // Commit comes only after the status change and the log, so an undo is saved whole
                // or not at all.
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        // Works out the new schedule and the journal effect without writing anything.
        // Shared by PreviewAsync and PostCore so the numbers always match.
        private async Task<Plan> BuildPlanAsync(IDbConnection cn, IDbTransaction transaction, AssetAdjustmentRequest r, bool fromBill = false)
        {
            // Called with a null transaction from PreviewAsync, so in a preview these reads take
            // no locks.
            var asset = await LoadAssetAsync(cn, transaction, r.AssetId);
            EnsureActive(asset);
            // This writes into the caller's request object, so after a post or preview of a
            // prepaid its NewResidual reads zero.
            if (asset.Kind == AssetKind.Prepaid) r.NewResidual = 0; // prepaids have no residual
            // Lines come ordered by PeriodStart and adjustments by Id; the later steps depend on
            // both orders.
            var lines = await LinesAsync(cn, transaction, asset.Id);
            var adjustments = await ActiveAdjustmentsAsync(cn, transaction, asset.Id);

            // Only the calendar day counts; the time of day is dropped before any date comparison.
            var date = r.AdjDate.Date;
            // An adjustment may not be dated before the asset went into service.
            if (date < asset.InServiceDate.Date) throw new InvalidOperationException("The date is before the asset went into service.");
            var last = adjustments.LastOrDefault();
            // Adjustments must be dated in order, so one may not be dated before the last active
            // adjustment of the asset.
            if (last != null && date < last.AdjDate.Date)
                throw new InvalidOperationException($"The date cannot be before the last adjustment of this asset ({last.AdjDate:dd/MM/yyyy}).");

            var posted = lines.Where(l => l.IsPosted).ToList();
            var postedTotal = posted.Sum(l => l.Amount);
            // Depreciation charged outside the schedule lines: the opening accumulated amount plus
            // every active catch-up. The month search that follows falls back, when nothing is
            // posted, to the first scheduled month, then to the in-service month, or to the month
            // after the opening balance date when one is set.
            var catchUpTotal = asset.OpeningAccumDep + adjustments.Sum(a => a.DepAdjustment);
            // First month with no posted depreciation.
            var nextOpen = posted.Any()
                ? AssetDepreciationEngine.MonthOf(posted.Max(l => l.PeriodStart)).AddMonths(1)
                : lines.Any()
                    ? AssetDepreciationEngine.MonthOf(lines.Min(l => l.PeriodStart))
                    : (asset.OpeningAsOfDate == null
                        ? AssetDepreciationEngine.MonthOf(asset.InServiceDate)
                        : AssetDepreciationEngine.MonthOf(asset.OpeningAsOfDate.Value).AddMonths(1));

            // Blank reference and note become null; other values are trimmed.
            var adj = new AssetAdjustment
            {
                AssetId = asset.Id,
                AdjType = r.Type,
                AdjDate = date,
                OldCost = asset.Cost,
                OldResidual = asset.ResidualValue,
                OldLifeMonths = asset.UsefulLifeMonths,
                Reference = string.IsNullOrWhiteSpace(r.Reference) ? null : r.Reference.Trim(),
                Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim(),
                UserIdAdd = r.UserId
            };
            var preview = new AssetAdjustmentPreview
            {
                OldCost = asset.Cost,
                OldResidual = asset.ResidualValue,
                OldLifeMonths = asset.UsefulLifeMonths,
                BookValueBefore = asset.Cost - catchUpTotal - postedTotal,
                PostedBefore = postedTotal,
                OldMonthly = lines.FirstOrDefault(l => !l.IsPosted && l.PeriodStart.Day == 1)?.Amount
                             ?? lines.LastOrDefault()?.Amount ?? 0
            };

            // Stays equal to the posted total except in a cost correction, where it becomes what
            // the posted months would be worth under the new values.
            decimal postedAfter = postedTotal;
            List<AssetDepreciationLine> schedule;

            if (r.Type == AssetAdjustmentType.AddValue)
            {
                // The added amount is rounded to cents before the check, so an amount that rounds
                // to zero is refused.
                var add = Math.Round(r.Amount, 2);
                if (add <= 0) throw new InvalidOperationException("Enter the amount to add.");
                // The extension may be zero, which keeps the current useful life.
                if (r.ExtendMonths < 0 || r.ExtendMonths > 600) throw new InvalidOperationException("The life extension must be between 0 and 600 months.");

                // An addition has no correction mode; the cost goes up by the amount, the residual
                // stays and the life grows by the extension.
                adj.Mode = AssetCorrectionMode.None;
                adj.Amount = add;
                adj.NewCost = asset.Cost + add;
                adj.NewResidual = asset.ResidualValue;
                adj.NewLifeMonths = asset.UsefulLifeMonths + r.ExtendMonths;
                // First month not already posted.
                var today = AssetDepreciationEngine.MonthOf(date);
                // The later of the adjustment month and the first unposted month, so no posted
                // month changes. Example: adjusted in March with depreciation posted through April
                // gives May.
                adj.EffectiveMonth = today > nextOpen ? today : nextOpen;

                // Months left from the effective month are the existing lines from there plus the
                // extension; zero means nothing could carry the added value.
                var remainingAfter = lines.Count(l => AssetDepreciationEngine.MonthOf(l.PeriodStart) >= adj.EffectiveMonth) + r.ExtendMonths;
                if (remainingAfter <= 0)
                    throw new InvalidOperationException("No months of useful life are left from that month. Extend the useful life to depreciate the addition.");

                // The new values are spread over the schedule from the effective month, counting
                // catchUpTotal as already charged.
                schedule = AssetDepreciationEngine.RebuildFrom(NewValues(asset, adj), lines, adj.EffectiveMonth, r.ExtendMonths, catchUpTotal);
            }
            else if (r.Type == AssetAdjustmentType.CostCorrection)
            {
                // A correction must say whether past depreciation is revised in place or caught up
                // in one amount.
                if (r.Mode is not (AssetCorrectionMode.DepRevision or AssetCorrectionMode.CatchUp))
                    throw new InvalidOperationException("Choose how to correct past depreciation.");
                // Cost and residual are rounded to cents before they are checked or compared with
                // the stored values.
                var newCost = Math.Round(r.NewCost, 2);
                var newResidual = Math.Round(r.NewResidual, 2);
                if (newCost <= 0) throw new InvalidOperationException("The corrected cost must be greater than zero.");
                // Residual must lie from zero up to, but not reaching, the corrected cost.
                if (newResidual < 0 || newResidual >= newCost) throw new InvalidOperationException("Residual value must be from zero to less than the cost.");
                // Life is not part of a cost correction, so a request that changes neither cost
                // nor residual has nothing to do.
                if (newCost == asset.Cost && newResidual == asset.ResidualValue) throw new InvalidOperationException("The cost and residual value are unchanged.");
                // The opening depreciation cannot be more than the new depreciable amount.
                if (asset.OpeningAccumDep > newCost - newResidual)
                    throw new InvalidOperationException("The opening depreciation of this asset is more than the corrected cost less residual value.");

                adj.Mode = r.Mode;
                // Signed difference, negative when the cost goes down; it drives the journal rows
                // and the purchase journal shift.
                adj.Amount = newCost - asset.Cost;
                adj.NewCost = newCost;
                adj.NewResidual = newResidual;
                adj.NewLifeMonths = asset.UsefulLifeMonths;

                // A revision replays the whole history and would override the amount a catch-up
                // posted, so one is refused while a catch-up is active.
                if (r.Mode == AssetCorrectionMode.DepRevision)
                {
                    if (adjustments.Any(a => a.Mode == AssetCorrectionMode.CatchUp))
                        throw new InvalidOperationException("This asset has a catch-up correction. Undo it first, or correct with catch-up again.");
                }
                // Always simulated as a revision, so the replay recomputes every month, posted
                // ones included, under the new values; a catch-up uses that only to measure the
                // difference.
                var simulated = new AssetAdjustment
                {
                    Mode = AssetCorrectionMode.DepRevision,
                    OldCost = adj.OldCost, NewCost = newCost, OldResidual = adj.OldResidual,
                    NewResidual = newResidual, OldLifeMonths = adj.OldLifeMonths, NewLifeMonths = adj.NewLifeMonths
                };
                // All active adjustments in Id order, with the simulated one last, are replayed on
                // the asset as stored.
                var newValues = AssetDepreciationEngine.Replay(asset, adjustments.Append(simulated).ToList());
                var byMonth = newValues.ToDictionary(l => AssetDepreciationEngine.MonthOf(l.PeriodStart));
                // Every posted month must still have a line, since a posted line is never dropped.
                var missing = posted.FirstOrDefault(l => !byMonth.ContainsKey(AssetDepreciationEngine.MonthOf(l.PeriodStart)));
                if (missing != null)
                    throw new InvalidOperationException($"The corrected schedule has no line for {missing.PeriodEnd:MMM yyyy}, which is already posted. Use catch-up instead.");

                // What the posted months would have charged under the new values. Example: 10
                // posted months of 100 that would be 90 each give 900 against a posted total of
                // 1000.
                postedAfter = posted.Sum(l => byMonth[AssetDepreciationEngine.MonthOf(l.PeriodStart)].Amount);

                if (r.Mode == AssetCorrectionMode.DepRevision)
                {
                    // A revision takes effect from the first month of the replayed schedule, not
                    // from the adjustment date.
                    adj.EffectiveMonth = newValues.Any() ? AssetDepreciationEngine.MonthOf(newValues.Min(l => l.PeriodStart)) : nextOpen;
                    schedule = newValues;
                    // Counts distinct runs holding at least one posted line whose amount would
                    // change; those are the runs whose journal will be rebuilt.
                    preview.RunsAffected = posted
                        .Where(l => l.Amount != byMonth[AssetDepreciationEngine.MonthOf(l.PeriodStart)].Amount)
                        .Select(l => l.RunId).Distinct().Count();
                }
                else
                {
                    // Catch-up: posted amounts stay; shortfall/excess is posted in the adjustment month.
                    adj.DepAdjustment = Math.Round(postedAfter - postedTotal, 2);
                    // The catch-up is booked on the adjustment date and the new values apply from
                    // the first unposted month.
                    adj.EffectiveMonth = nextOpen;
                    // Everything charged so far, including this catch-up, may not exceed the new
                    // cost less residual; the 0.01 margin allows for cent rounding.
                    if (catchUpTotal + adj.DepAdjustment + postedTotal > newCost - newResidual + 0.01m)
                        throw new InvalidOperationException("Depreciation already charged is more than the corrected cost less residual value.");
                    // No extension here, and the new catch-up is counted as already charged, so
                    // the remaining months carry only what is left.
                    schedule = AssetDepreciationEngine.RebuildFrom(NewValues(asset, adj), lines, nextOpen, 0, catchUpTotal + adj.DepAdjustment);
                }
            }
            else throw new InvalidOperationException("Unknown adjustment type.");

            // Offset account.
            List<JournalEntry> acquisitionRows = null;
            // Set only for a cost correction with a non-zero difference that is carried by the
            // source entries.
            var sourceChanged = false;
            // A bill edit always changes the source; otherwise the request must ask for it.
            if (adj.AdjType == AssetAdjustmentType.CostCorrection && adj.Amount != 0
                && (r.ChangeSourceEntry || fromBill))
            {
                // A bill edit or a prepaid expense source carries the change in its own entries;
                // otherwise the asset's purchase journal is changed.
                if (!fromBill && asset.SourceType != AssetSourceType.PrepaidExpense)
                {
                    // A bill-sourced asset can have its source changed only through a bill edit.
                    if (asset.SourceType == AssetSourceType.Bill)
                        throw new InvalidOperationException("This asset comes from a bill. Choose Modify bill to change its cost there, or use an offset account.");
                    // A manual asset's purchase journal is shifted by the difference and later
                    // posted again whole.
                    acquisitionRows = await AcquisitionRowsAsync(cn, transaction, asset, adj.Amount)
                                      ?? throw new InvalidOperationException("This asset has no purchase journal to change (it was registered without an acquisition account). Use an offset account.");
                    // The preview shows the date of the first row of that journal, by Id, so the
                    // user sees which entry moves.
                    preview.AcquisitionEntryDate = acquisitionRows[0].TranDate;
                }
                // Both a bill edit and a prepaid source reach here without rows of their own; the
                // guard in PostCoreAsync checks the prepaid coverage.
                sourceChanged = true;
                // Setting the offset to the asset's own account is the mark
                // ChangedAcquisitionEntry reads on undo to tell that the source entry carried the
                // change.
                adj.OffsetAccId = asset.AccIdAsset; // the entry, not an extra row
            }
            else
            {
                // A non-zero amount needs a real offset account, and it may not be the asset
                // account, since that value is reserved as the source-change mark.
                if (adj.Amount != 0)
                {
                    if (r.OffsetAccId == null || r.OffsetAccId <= 0)
                        throw new InvalidOperationException(adj.AdjType == AssetAdjustmentType.AddValue
                            ? "Select the account to credit (bank, vendor, ...)." : "Select the account that takes the cost difference.");
                    if (r.OffsetAccId == asset.AccIdAsset) throw new InvalidOperationException("The offset account cannot be the asset's own account.");
                    adj.OffsetAccId = r.OffsetAccId.Value;
                }
                else
                    adj.OffsetAccId = r.OffsetAccId is > 0 ? r.OffsetAccId.Value : asset.AccIdAsset;
            }

            // Preview numbers.
            var newTotal = catchUpTotal + adj.DepAdjustment;
            // After a revision the posted months count at their recomputed value; after a catch-up
            // or addition they stay as posted and the catch-up sits in newTotal.
            var under = adj.Mode == AssetCorrectionMode.DepRevision ? postedAfter : postedTotal;
            preview.NewCost = adj.NewCost;
            preview.NewResidual = adj.NewResidual;
            preview.NewLifeMonths = adj.NewLifeMonths;
            preview.EffectiveMonth = adj.EffectiveMonth;
            preview.PostedAfter = postedAfter;
            preview.DepAdjustment = adj.DepAdjustment;
            // Example: new cost 10000 with 1500 opening and catch-up and 3000 under gives a book
            // value of 5500.
            preview.BookValueAfter = adj.NewCost - newTotal - under;
            // Months from the later of the effective month and the first unposted month, which are
            // the ones still to be charged.
            var futureAfter = schedule.Where(l => AssetDepreciationEngine.MonthOf(l.PeriodStart) >= (adj.EffectiveMonth > nextOpen ? adj.EffectiveMonth : nextOpen)).ToList();
            preview.RemainingMonths = futureAfter.Count;
            // As with OldMonthly, the first line that starts on day 1 is preferred so a part-month
            // line is not shown as the monthly charge.
            preview.NewMonthly = futureAfter.FirstOrDefault(l => l.PeriodStart.Day == 1)?.Amount
                                 ?? futureAfter.FirstOrDefault()?.Amount ?? 0;
            // Revisions that touch posted runs warn the user that those run journals will be
            // rebuilt.
            if (adj.Mode == AssetCorrectionMode.DepRevision && preview.RunsAffected > 0)
                preview.Warnings.Add($"{preview.RunsAffected} posted depreciation run(s) will have their journal rebuilt.");
            // Shown when an addition cannot apply from its own month because that month is already
            // posted.
            if (adj.AdjType == AssetAdjustmentType.AddValue && adj.EffectiveMonth > AssetDepreciationEngine.MonthOf(date))
                preview.Warnings.Add($"Depreciation is already posted for {AssetDepreciationEngine.MonthOf(date):MMM yyyy}; the new value applies from {adj.EffectiveMonth:MMM yyyy}.");

            // All values are returned together; the caller decides whether to write them.
            return new Plan
            {
                Asset = asset, Lines = lines, Schedule = schedule, Adjustment = adj, Preview = preview,
                AcquisitionRows = acquisitionRows, SourceChanged = sourceChanged
            };
        }

        /// <summary>
        /// Reads the mark left by BuildPlanAsync: a non-zero cost correction whose offset account
        /// is the asset account was carried by a source entry.
        /// </summary>
        private static bool ChangedAcquisitionEntry(FixedAsset asset, AssetAdjustment adj)
            => adj.AdjType == AssetAdjustmentType.CostCorrection && adj.Amount != 0 && adj.OffsetAccId == asset.AccIdAsset;

        // Reads the asset's purchase journal and shifts its cost entry pair by the difference.
        private static async Task<List<JournalEntry>> AcquisitionRowsAsync(IDbConnection cn, IDbTransaction transaction, FixedAsset asset, decimal difference)
        {
            // Only a manual asset with an acquisition credit account has a purchase journal to
            // change; null lets each caller raise its own message.
            if (asset.SourceType != AssetSourceType.Manual || asset.AcqCreditAccId == null || asset.AcqCreditAccId <= 0) return null;
            // All rows of the asset's purchase journal, in Id order.
            var all = (await cn.QueryAsync<JournalEntry>(@"
SELECT `Id`, `TranDate`, `AccId`, `DrAmount`, `CrAmount`, `RefType`, `RefTrId`, `Narration`, `BranchId`, `ProjectId`, `ItemId`, `ClientId`
FROM `TblJournalEntry` WHERE `RefType` = 'FixedAsset' AND `RefTrId` = @Id ORDER BY `Id`;",
                new { Id = asset.Id }, transaction)).ToList();
            // The first debit to the asset account is the capitalisation, and the last credit to
            // the acquisition credit account is the payable or payment side.
            var capitalisation = all.FirstOrDefault(r => r.AccId == asset.AccIdAsset && r.DrAmount > 0);
            var credit = all.LastOrDefault(r => r.AccId == asset.AcqCreditAccId && r.CrAmount > 0);
            if (capitalisation == null || credit == null) return null;
            // Both sides move by the same signed difference, so the entry stays balanced. Example:
            // Dr 5000 and Cr 5000 with a difference of -500 become 4500 and 4500.
            capitalisation.DrAmount = Math.Round(capitalisation.DrAmount + difference, 4);
            credit.CrAmount = Math.Round(credit.CrAmount + difference, 4);
            // The capitalised amount must stay above zero and the credit may not go negative.
            if (capitalisation.DrAmount <= 0 || credit.CrAmount < 0)
                throw new InvalidOperationException("The corrected cost is less than the opening depreciation in the asset's purchase journal.");
            // Every row is returned, changed or not, so the whole entry is posted again.
            return all;
        }

        /// <summary>
        /// The asset carrying the adjustment's new cost, residual and life, for rebuilding the
        /// schedule.
        /// </summary>
        private static FixedAsset NewValues(FixedAsset asset, AssetAdjustment adj)
            => AssetDepreciationEngine.WithValues(asset, (adj.NewCost, adj.NewResidual, adj.NewLifeMonths));

        /// <summary>
        /// Only active and fully depreciated assets can be adjusted; the message depends on kind
        /// and on whether the asset is a draft.
        /// </summary>
        private static void EnsureActive(FixedAsset asset)
        {
            if (asset.Status is not (AssetStatus.Active or AssetStatus.FullyDepreciated))
                throw new InvalidOperationException(asset.Kind == AssetKind.Prepaid
                    ? (asset.Status == AssetStatus.Draft ? "A draft prepaid expense can be edited directly; changes of value are for active ones." : "This prepaid expense has ended. Undo that first.")
                    : (asset.Status == AssetStatus.Draft ? "A draft asset can be edited directly; adjustments are for active assets." : "This asset is sold or written off. Undo the disposal first."));
        }

        /// <summary>
        /// Throws instead of returning null, so callers can use the asset straight away.
        /// </summary>
        private static async Task<FixedAsset> LoadAssetAsync(IDbConnection cn, IDbTransaction transaction, int id)
            => await cn.QuerySingleOrDefaultAsync<FixedAsset>("SELECT * FROM `TblFixedAsset` WHERE `Id` = @Id;", new { Id = id }, transaction)
                ?? throw new InvalidOperationException("Asset not found.");

        /// <summary>
        /// Ordered by PeriodStart; BuildPlanAsync and UndoAsync rely on date order.
        /// </summary>
        private static async Task<List<AssetDepreciationLine>> LinesAsync(IDbConnection cn, IDbTransaction transaction, int assetId)
            => (await cn.QueryAsync<AssetDepreciationLine>("SELECT * FROM `TblAssetDepreciationLine` WHERE `AssetId` = @Id ORDER BY `PeriodStart`;", new { Id = assetId }, transaction)).ToList();

        /// <summary>
        /// Only posted adjustments, in Id order; the undo check and the date check use the last one
        /// as the latest.
        /// </summary>
        private static async Task<List<AssetAdjustment>> ActiveAdjustmentsAsync(IDbConnection cn, IDbTransaction transaction, int assetId)
            => (await cn.QueryAsync<AssetAdjustment>("SELECT * FROM `TblAssetAdjustment` WHERE `AssetId` = @Id AND `Status` = @Posted ORDER BY `Id`;",
                new { Id = assetId, Posted = (int)AssetAdjustmentStatus.Posted }, transaction)).ToList();

        /// <summary>
        /// Numbers the lines from 1 in date order, changing the objects in place.
        /// </summary>
        private static void Renumber(List<AssetDepreciationLine> lines)
        {
            var no = 1;
            foreach (var l in lines.OrderBy(l => l.PeriodStart)) l.LineNo = no++;
        }

        /// <summary>
        /// Writes the cost, residual and life in one update; status is set separately by
        /// ApplyScheduleAsync.
        /// </summary>
        private static async Task SaveAssetValuesAsync(IDbConnection cn, IDbTransaction transaction, int assetId, decimal cost, decimal residual, int life, int userId)
        {
            await cn.ExecuteAsync(@"
UPDATE `TblFixedAsset` SET `Cost` = @Cost, `ResidualValue` = @Residual, `UsefulLifeMonths` = @Life, `UserIdModify` = @UserId
WHERE `Id` = @Id;", new { Cost = cost, Residual = residual, Life = life, UserId = userId, Id = assetId }, transaction);
        }

        // Returns the ids of runs whose journals need rebuilding.
        // Throws if the new schedule has no line for an already-posted month: a posted
        // line must not be silently unposted.
        private static async Task<List<int>> ApplyScheduleAsync(IDbConnection cn, IDbTransaction transaction, int assetId, List<AssetDepreciationLine> current, List<AssetDepreciationLine> schedule)
        {
            // The new schedule keyed by month, so each posted line finds its new line by month
            // rather than by line number.
            var byMonth = schedule.ToDictionary(l => AssetDepreciationEngine.MonthOf(l.PeriodStart));
            var postedMonths = new HashSet<DateTime>();
            var changedRuns = new HashSet<int>();

            // Every posted line is kept and updated in place; a month missing from the new
            // schedule throws.
            foreach (var l in current.Where(l => l.IsPosted))
            {
                var m = AssetDepreciationEngine.MonthOf(l.PeriodStart);
                postedMonths.Add(m);
                if (!byMonth.TryGetValue(m, out var nl))
                    throw new InvalidOperationException($"Depreciation for {l.PeriodEnd:MMM yyyy} is posted but the new schedule has no line for it.");
                // A line is written only when one of the four values differs.
                if (nl.Amount != l.Amount || nl.Accumulated != l.Accumulated || nl.BookValue != l.BookValue || nl.LineNo != l.LineNo)
                {
                    // A run needs a rebuilt journal only when an amount changes, since the journal
                    // sums amounts; changed line numbers or running totals alone do not need one.
                    if (nl.Amount != l.Amount) changedRuns.Add(l.RunId.Value);
                    await cn.ExecuteAsync(@"
UPDATE `TblAssetDepreciationLine` SET `LineNo` = @LineNo, `Amount` = @Amount, `Accumulated` = @Accumulated, `BookValue` = @BookValue
WHERE `Id` = @Id;",
                        new { nl.LineNo, nl.Amount, nl.Accumulated, nl.BookValue, Id = l.Id }, transaction);
                }
            }

            // Replace the unposted part with the new schedule.
            await cn.ExecuteAsync("DELETE FROM `TblAssetDepreciationLine` WHERE `AssetId` = @Id AND `RunId` IS NULL;", new { Id = assetId }, transaction);
            // Posted months were updated above, so only the other months of the new schedule are
            // inserted.
            var toInsert = schedule.Where(l => !postedMonths.Contains(AssetDepreciationEngine.MonthOf(l.PeriodStart))).ToList();
            // The asset id is set on each new line before the batch insert.
            foreach (var l in toInsert) l.AssetId = assetId;
            if (toInsert.Any())
                await cn.ExecuteAsync(@"
INSERT INTO `TblAssetDepreciationLine` (`AssetId`, `LineNo`, `PeriodStart`, `PeriodEnd`, `Amount`, `Accumulated`, `BookValue`)
VALUES (@AssetId, @LineNo, @PeriodStart, @PeriodEnd, @Amount, @Accumulated, @BookValue);", toInsert, transaction);
            // Status follows the schedule: any unposted line left makes the asset active, none
            // makes it fully depreciated.
            await cn.ExecuteAsync("UPDATE `TblFixedAsset` SET `Status` = @Status WHERE `Id` = @Id;",
                new { Status = toInsert.Any() ? (int)AssetStatus.Active : (int)AssetStatus.FullyDepreciated, Id = assetId }, transaction);

            // Run ids without duplicates, in no set order; RebuildRunJournalsAsync sorts them.
            return changedRuns.ToList();
        }

        /// <summary>
        /// Rebuilds each run's journal from all lines linked to that run, for every asset in it,
        /// not only the one adjusted.
        /// </summary>
        private async Task RebuildRunJournalsAsync(IDbConnection cn, IDbTransaction transaction, List<int> runIds)
        {
            foreach (var runId in runIds.OrderBy(id => id))
            {
                // The run month gives the journal date, and a kind of 2 selects the amortisation
                // narration.
                var (runMonth, runKind) = await cn.QuerySingleAsync<(DateTime RunMonth, int Kind)>(
                    "SELECT `RunMonth`, `Kind` FROM `TblAssetDepreciationRun` WHERE `Id` = @Id;", new { Id = runId }, transaction);
                // One debit and credit pair per branch and account pair, summing every line of the
                // run.
                var groups = (await cn.QueryAsync<(int BranchId, int AccIdDepExpense, int AccIdAccumDep, decimal Amount)>(@"
SELECT f.`BranchId`, f.`AccIdDepExpense`, f.`AccIdAccumDep`, SUM(l.`Amount`) AS Amount
FROM `TblAssetDepreciationLine` l INNER JOIN `TblFixedAsset` f ON f.`Id` = l.`AssetId`
WHERE l.`RunId` = @RunId
GROUP BY f.`BranchId`, f.`AccIdDepExpense`, f.`AccIdAccumDep`;", new { RunId = runId }, transaction)).ToList();
                // Dated on the last calendar day of the run month, by taking the first of the
                // month, adding one month and going back one day.
                var tranDate = new DateTime(runMonth.Year, runMonth.Month, 1).AddMonths(1).AddDays(-1);
                var narration = $"{(runKind == 2 ? "Amortisation" : "Depreciation")} {runMonth:MMM yyyy}";
                var rows = new List<JournalEntry>();
                foreach (var g in groups)
                {
                    // Amounts are rounded to four places, matching Row and AcquisitionRowsAsync.
                    var amount = Math.Round(g.Amount, 4);
                    rows.Add(new JournalEntry { TranDate = tranDate, AccId = g.AccIdDepExpense, DrAmount = amount, RefType = "AssetDepreciation", RefTrId = runId, Narration = narration, BranchId = g.BranchId });
                    rows.Add(new JournalEntry { TranDate = tranDate, AccId = g.AccIdAccumDep, CrAmount = amount, RefType = "AssetDepreciation", RefTrId = runId, Narration = narration, BranchId = g.BranchId });
                }
                // A run whose lines now add up to nothing has its journal cleared instead of
                // posted again.
                if (rows.Any(r => r.DrAmount != 0)) await PostJournalEntriesAsync1(cn, transaction, rows, false);
                else await ClearJournalEntriesAsync(cn, transaction, "AssetDepreciation", runId, "re-posted");
                // The stored run total is the unrounded sum of the grouped amounts.
                await cn.ExecuteAsync("UPDATE `TblAssetDepreciationRun` SET `TotalAmount` = @Total WHERE `Id` = @Id;",
                    new { Total = groups.Sum(g => g.Amount), Id = runId }, transaction);
            }
        }

        /// <summary>
        /// The sign chooses the side: positive becomes a debit, negative a credit of its absolute
        /// value, both rounded to four places, and the row is referenced to the adjustment by its
        /// Id.
        /// </summary>
        private static JournalEntry Row(FixedAsset a, AssetAdjustment adj, int accId, decimal amount, string narration)
            => new JournalEntry
            {
                TranDate = adj.AdjDate, AccId = accId,
                DrAmount = amount > 0 ? Math.Round(amount, 4) : 0,
                CrAmount = amount < 0 ? Math.Round(-amount, 4) : 0,
                RefType = AdjustmentRefType, RefTrId = adj.Id, Narration = narration, BranchId = a.BranchId
            };
    }
}
