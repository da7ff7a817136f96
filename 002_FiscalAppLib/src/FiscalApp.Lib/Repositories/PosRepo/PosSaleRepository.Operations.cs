/*
 * Runs the POS order edits other than payment against the database through Dapper: splitting items
 * across checks, changing an order's table, moving or merging order lines, and voiding a sent
 * item. Each public method follows the same order: check the user's right, open the connection and
 * one transaction, resolve the device terminal, confirm the user on it, load the open table order
 * with forUpdate, take the order lock, validate, write, then commit. Any exception rolls back
 * every write and is rethrown wrapped. MoveLinesAsync and MergeOrdersAsync share MoveLineRowsAsync
 * for renumbering, and MoveLinesAsync uses CloseIfEmptyAsync for the emptied source.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.PosModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>
    /// The working part of the POS that is not taking payment: splitting the
    /// bill into checks, changing the table, moving items between orders,
    /// merging orders and voiding sent items.
    /// </summary>
    public partial class PosSaleRepository
    {
        #region Checks / table

        /// <summary>
        /// Put the chosen items (with their sub-items) on the given checks.
        /// Items of a paid check cannot move, and nothing moves onto a paid check.
        /// </summary>
        public async Task SetChecksAsync(string? deviceToken, int userId, PosChecksRequest request)
        {
            // The right is checked before any connection or transaction is opened.
            await RequireRightAsync(userId, AppActivity.MovePosItems, "split bills");

            using var cn = DapperConnection();
            // BeginTransaction below needs an open connection, so it is opened here if it came
            // back closed.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                DeviceTerminal device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

                // The returned order is not kept here; the call runs for its effect with forUpdate
                // set, before the lock is taken.
                await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, forUpdate: true);
                await EnsureLockAsync(cn, transaction, request.OrderId, device, userId);

                // Checks that are already paid on this order; both the source check and the target
                // check of every move are compared against this list.
                List<int> settled = await SettledChecksAsync(cn, transaction, request.OrderId);
                // Only live main lines (no parent, Status 1) become keys, so a sub-item id or a
                // voided line in the request fails the lookup below. The map is not updated inside
                // the loop, so a LineId repeated in the request is always compared with its check
                // as loaded.
                Dictionary<int, int> mains = (await cn.QueryAsync<(int Id, int CheckNo)>(
                    "SELECT `Id`, `CheckNo` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `ParentLineId` IS NULL AND `Status` = 1;",
                    new { Id = request.OrderId }, transaction)).ToDictionary(x => x.Id, x => x.CheckNo);

                foreach (PosLineCheck l in request.Lines)
                {
                    if (!mains.TryGetValue(l.LineId, out int current))
                        throw new InvalidOperationException("One of the items is no longer on this order.");
                    // The range check comes before the unchanged test, so even an item left where
                    // it is must name a check from 1 to 20.
                    if (l.CheckNo < 1 || l.CheckNo > 20)
                        throw new InvalidOperationException("Checks are numbered 1 to 20.");
                    // An item asked to stay on its own check is skipped before the paid tests. For
                    // example, an item on paid check 2 that is requested on check 2 passes without
                    // error.
                    if (current == l.CheckNo)
                        continue;
                    if (settled.Contains(current))
                        throw new InvalidOperationException($"Check {current} is paid; its items cannot move.");
                    if (settled.Contains(l.CheckNo))
                        throw new InvalidOperationException($"Check {l.CheckNo} is already paid. Use another check.");

                    // One statement moves the main line and every row whose ParentLineId is that
                    // line, whatever the sub-item's status. Earlier updates are not undone here
                    // when a later entry throws; the rollback in the catch handles that.
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosOrderLine` SET `CheckNo` = @CheckNo WHERE `Id` = @Id OR `ParentLineId` = @Id;",
                        new { Id = l.LineId, l.CheckNo }, transaction);
                }

                // Runs once, after all moves, not once per line.
                await BumpAsync(cn, transaction, request.OrderId);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Undoes every check change made so far, so a request either moves all its items
                // or none.
                transaction.Rollback();
                // Callers receive a plain Exception carrying the same message, with the original
                // exception kept as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>Move an order to another table of the same branch.</summary>
        public async Task ChangeTableAsync(string? deviceToken, int userId, PosChangeTableRequest request)
        {
            await RequireRightAsync(userId, AppActivity.MovePosItems, "move orders between tables");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                DeviceTerminal device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

                PosOrder order = await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, forUpdate: true);
                await EnsureLockAsync(cn, transaction, order.Id, device, userId);

                // The table must be active and belong to a dining area of the device's branch. If
                // no row matches, the scalar is null and the method throws.
                string table = await cn.ExecuteScalarAsync<string>(
                    @"
SELECT t.`Name` FROM `TblPosTable` t INNER JOIN `TblPosDiningArea` a ON a.`Id` = t.`AreaId`
WHERE t.`Id` = @Id AND a.`BranchId` = @BranchId AND t.`IsActive` = 1;",
                    new { Id = request.TableId, BranchId = device.BranchId }, transaction)
                    ?? throw new InvalidOperationException("That table is not in this branch.");

                // RowVersion is raised together with the table change.
                await cn.ExecuteAsync(
                    "UPDATE `TblPosOrder` SET `TableId` = @TableId, `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                    new { TableId = request.TableId, Id = order.Id }, transaction);

                // The log uses the table name read above, not its id.
                await ActivityLogHelper.LogAsync(cn, transaction, "PosOrder", order.Id, "TableChanged",
                    $"Order #{order.OrderNo} moved to table {table}.", userId);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion

        #region Move / merge

        /// <summary>
        /// Move the chosen items to another order — or, with no other order
        /// chosen, to a new order on another table. Moved items land on check 1
        /// of the target; nothing is priced and nothing is stock-posted. If the
        /// source is left with nothing on it and nothing paid, it is closed quietly.
        ///
        /// Paid items cannot move, and new items must be sent first.
        /// </summary>
        public async Task<int> MoveLinesAsync(string? deviceToken, int userId, PosMoveLinesRequest request)
        {
            await RequireRightAsync(userId, AppActivity.MovePosItems, "move items between orders");

            // An empty or null selection is rejected before any connection is opened.
            if (request.LineIds is null || !request.LineIds.Any())
                throw new InvalidOperationException("Choose the items to move.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                DeviceTerminal device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

                PosOrder source = await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, forUpdate: true);
                await EnsureLockAsync(cn, transaction, source.Id, device, userId);

                List<int> settled = await SettledChecksAsync(cn, transaction, source.Id);
                // Dapper expands the IN @Ids list parameter. Only live main lines of the source
                // order are read, so ids of sub-items, voided lines or lines on other orders are
                // not returned.
                var lines = (await cn.QueryAsync<(int Id, int CheckNo, int KotRound)>(
                    "SELECT `Id`, `CheckNo`, `KotRound` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `ParentLineId` IS NULL AND `Status` = 1 AND `Id` IN @Ids;",
                    new { Id = source.Id, Ids = request.LineIds }, transaction)).ToList();

                // Duplicates in the request are ignored by comparing with the distinct count. For
                // example, ids 5, 5 and 9 give a distinct count of 2, and two rows found means the
                // request passes. Any id not returned above makes the counts differ.
                if (lines.Count != request.LineIds.Distinct().Count())
                    throw new InvalidOperationException("One of the items is no longer on this order.");
                if (lines.Any(l => settled.Contains(l.CheckNo)))
                    throw new InvalidOperationException("Paid items cannot move.");
                // KotRound 0 marks an item that has not been sent, so such items cannot move.
                if (lines.Any(l => l.KotRound == 0))
                    throw new InvalidOperationException("Send the new items first.");

                PosOrder target;
                // A positive TargetOrderId selects an existing order; zero or less creates a new
                // order.
                if (request.TargetOrderId > 0)
                {
                    if (request.TargetOrderId == source.Id)
                        throw new InvalidOperationException("Choose another order.");
                    target = await LoadOpenTableOrderAsync(cn, transaction, request.TargetOrderId, device.BranchId, forUpdate: true);
                    // The target is locked too, so both orders are held by this user and device
                    // before any line changes.
                    await EnsureLockAsync(cn, transaction, target.Id, device, userId);
                    // moved items land on check 1, which must still be open to pay
                    if ((await SettledChecksAsync(cn, transaction, target.Id)).Contains(1))
                        throw new InvalidOperationException($"Check 1 of order #{target.OrderNo} is paid. Move the items to another order.");
                }
                else
                {
                    // The new order is dine-in, takes the source's service type and starts with
                    // one guest. Its table is the requested one, or the source's own table when
                    // none is given.
                    target = new PosOrder
                    {
                        OrderType = PosOrderMode.DineIn,
                        ServiceType = source.ServiceType,
                        TableId = request.TargetTableId ?? source.TableId,
                        Guests = 1
                    };
                    // A null table id fails the pattern and throws. Otherwise the table must be
                    // active and in the device's branch.
                    if (target.TableId is not int tableNo || await cn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM `TblPosTable` t INNER JOIN `TblPosDiningArea` a ON a.`Id` = t.`AreaId` WHERE t.`Id` = @Id AND a.`BranchId` = @BranchId AND t.`IsActive` = 1;",
                        new { Id = tableNo, BranchId = device.BranchId }, transaction) == 0)
                        throw new InvalidOperationException("Choose the table for the new order.");

                    PosSetting preference = await LoadSettingAsync(cn, transaction);
                    // The business day starts at BusinessDayStartHour. For example, with a start
                    // hour of 4, a sale at 02:30 becomes 22:30 of the day before, so the order
                    // belongs to the previous business date.
                    DateTime businessDate = LocalNow.AddHours(-preference.BusinessDayStartHour).Date;
                    // The order number is drawn for the device's branch and that business date,
                    // and it is set before the insert.
                    target.OrderNo = await NextOrderNoAsync(cn, transaction, device.BranchId, businessDate);
                    target.Id = await InsertOrderAsync(cn, transaction, device, target, businessDate, userId, PosOrderStatus.Open);
                }

                // Lines move before the empty test, so the count in CloseIfEmptyAsync no longer
                // sees them on the source.
                await MoveLineRowsAsync(cn, transaction, source.Id, target.Id, lines.Select(l => l.Id).ToList());
                // Gets the paid-check list read before the move. Any paid check keeps the source
                // open.
                await CloseIfEmptyAsync(cn, transaction, source.Id, target.Id, settled);

                await BumpAsync(cn, transaction, source.Id);
                // The target is bumped with the Open status, while the source is bumped with no
                // status argument.
                await BumpAsync(cn, transaction, target.Id, PosOrderStatus.Open);
                await ActivityLogHelper.LogAsync(cn, transaction, "PosOrder", source.Id, "ItemsMoved",
                    $"{lines.Count} item(s) moved from order #{source.OrderNo} to order #{target.OrderNo}.", userId);

                transaction.Commit();
                // Returns the target's id, whether the order already existed or was just inserted.
                return target.Id;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Move every item of one order into another one and mark it merged.
        /// Done with nothing paid on either order.
        /// </summary>
        public async Task MergeOrdersAsync(string? deviceToken, int userId, PosMergeRequest request)
        {
            await RequireRightAsync(userId, AppActivity.MovePosItems, "merge orders");

            // Merging an order into itself is refused before any connection is opened.
            if (request.OrderId == request.TargetOrderId)
                throw new InvalidOperationException("Choose another order.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                DeviceTerminal device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

                // Both orders are loaded with forUpdate first, and only then are both locks taken,
                // source first.
                PosOrder source = await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, forUpdate: true);
                PosOrder target = await LoadOpenTableOrderAsync(cn, transaction, request.TargetOrderId, device.BranchId, forUpdate: true);

                await EnsureLockAsync(cn, transaction, source.Id, device, userId);
                await EnsureLockAsync(cn, transaction, target.Id, device, userId);

                // A paid check on either order stops the merge.
                if (await SettledChecksAsync(cn, transaction, source.Id) is { Count: > 0 }
                    || await SettledChecksAsync(cn, transaction, target.Id) is { Count: > 0 })
                    throw new InvalidOperationException("Orders that are partly paid cannot be merged.");

                // Any line of the source with KotRound 0 and Status 1, including sub-items, blocks
                // the merge.
                if (await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `KotRound` = 0 AND `Status` = 1;",
                    new { Id = source.Id }, transaction) > 0)
                    throw new InvalidOperationException($"Send the new items of order #{source.OrderNo} first.");

                // Reads every main line of the source whatever its status, so voided main lines
                // move to the target as well.
                var mainIds = (await cn.QueryAsync<int>(
                    "SELECT `Id` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `ParentLineId` IS NULL;",
                    new { Id = source.Id }, transaction)).ToList();

                await MoveLineRowsAsync(cn, transaction, source.Id, target.Id, mainIds);

                // The target gains the source's guest count and is set back to Open, with its
                // RowVersion raised.
                await cn.ExecuteAsync(
                    "UPDATE `TblPosOrder` SET `Guests` = `Guests` + @Guests, `Status` = @Open, `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                    new { Id = target.Id, Guests = source.Guests, Open = PosOrderStatus.Open }, transaction);

                // The source keeps no lines. It is marked merged, points to the target, has its
                // lock cleared and has its RowVersion raised.
                await cn.ExecuteAsync(
                    @"
UPDATE `TblPosOrder` SET `Status` = @Merged, `MergedIntoOrderId` = @TargetId, `LockedByUserId` = NULL, `LockedByDeviceId` = NULL, `LockedAt` = NULL,
    `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                    new { Id = source.Id, TargetId = target.Id, Merged = PosOrderStatus.Merged }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "PosOrder", source.Id, "Merged",
                    $"Order #{source.OrderNo} merged into order #{target.OrderNo}.", userId);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>Renumber a set of lines (and their sub-items) onto another order, as its check 1.</summary>
        private static async Task MoveLineRowsAsync(IDbConnection cn, IDbTransaction transaction, int sourceId, int targetId, List<int> mainIds)
        {
            // New line numbers continue after the target's highest LineNo, or after 0 when the
            // target has no lines.
            int nextLineNo = await cn.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(`LineNo`), 0) FROM `TblPosOrderLine` WHERE `OrderId` = @Id;", new { Id = targetId }, transaction);

            // Reads the chosen main lines and their sub-items from the source, whatever their
            // status, in source LineNo order.
            var rows = (await cn.QueryAsync<(int Id, int? ParentLineId)>(
                "SELECT `Id`, `ParentLineId` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND (`Id` IN @Ids OR `ParentLineId` IN @Ids) ORDER BY `LineNo`;",
                new { Id = sourceId, Ids = mainIds }, transaction)).ToList();

            // Groups follow the order of mainIds, and each group keeps its source LineNo order.
            // For example, with a target maximum of 6 and two mains with one sub-item each, the
            // rows get 7, 8, 9 and 10.
            foreach (int mainId in mainIds)
            {
                foreach ((int id, _) in rows.Where(r => r.Id == mainId || r.ParentLineId == mainId))
                {
                    // Each row is updated on its own. The pre-increment gives every row the next
                    // free number, and every row lands on check 1.
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosOrderLine` SET `OrderId` = @TargetId, `LineNo` = @LineNo, `CheckNo` = 1 WHERE `Id` = @Id;",
                        new { TargetId = targetId, LineNo = ++nextLineNo, Id = id }, transaction);
                }
            }
        }

        /// <summary>
        /// Close the source order as merged into the target when nothing is paid
        /// on it and no open item remains.
        /// </summary>
        private static async Task CloseIfEmptyAsync(IDbConnection cn, IDbTransaction transaction, int sourceId, int targetId, List<int> settled)
        {
            // Any paid check leaves the source as it is.
            if (settled.Any())
                return;

            // Counts rows of any kind with Status 1 that are still on the source. Just one such
            // row keeps it open.
            if (await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `Status` = 1;",
                new { Id = sourceId }, transaction) > 0)
                return;

            // Unlike the merge, this update does not raise RowVersion. MoveLinesAsync bumps the
            // source afterwards.
            await cn.ExecuteAsync(
                @"
UPDATE `TblPosOrder` SET `Status` = @Merged, `MergedIntoOrderId` = @TargetId, `LockedByUserId` = NULL, `LockedByDeviceId` = NULL, `LockedAt` = NULL
WHERE `Id` = @Id;",
                new { Id = sourceId, TargetId = targetId, Merged = PosOrderStatus.Merged }, transaction);
        }

        #endregion

        #region Void a sent item

        /// <summary>
        /// Take a sent item (or part of its quantity) off the order, with a
        /// manager code and a reason. Sub-items of a voided main item go with it.
        /// The voided food is posted as waste and a void ticket is queued.
        /// </summary>
        public async Task<PosVoidResult> VoidLineAsync(string? deviceToken, int userId, PosVoidLineRequest request)
        {
            await RequireRightAsync(userId, AppActivity.VoidPosItem, "void sent items");

            // Preferences are read before the connection is opened and are used below when waste
            // is posted.
            Preference preference = await GetPreferencesAsync()
                ?? throw new InvalidOperationException("Preferences are not configured.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                DeviceTerminal device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);

                PosOrder order = await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, forUpdate: true);
                await EnsureLockAsync(cn, transaction, order.Id, device, userId);

                // The manager's approval is checked only after the order is locked.
                await VerifyManagerAsync(cn, transaction, request.ApproverUserId, request.ApproverPin, "Voiding a sent item");

                // The reason must be an active reason of the void type. Its text goes into the
                // waste note and the log.
                string reason = await cn.ExecuteScalarAsync<string>(
                    "SELECT `Text` FROM `TblPosReason` WHERE `Id` = @Id AND `ReasonType` = @Void AND `IsActive` = 1;",
                    new { Id = request.ReasonId, Void = PosReasonType.Void }, transaction)
                    ?? throw new InvalidOperationException("Choose the reason.");

                // Only a live main line of this order can be voided, so sub-items are never voided
                // directly.
                PosOrderLine line = await cn.QuerySingleOrDefaultAsync<PosOrderLine>(
                    "SELECT * FROM `TblPosOrderLine` WHERE `Id` = @Id AND `OrderId` = @OrderId AND `ParentLineId` IS NULL AND `Status` = 1;",
                    new { Id = request.LineId, OrderId = order.Id }, transaction)
                    ?? throw new InvalidOperationException("That item is no longer on this order.");

                // An unsent item cannot be voided here.
                if (line.KotRound == 0)
                    throw new InvalidOperationException("This item is not sent yet: just remove it.");
                if ((await SettledChecksAsync(cn, transaction, order.Id)).Contains(line.CheckNo))
                    throw new InvalidOperationException("This item is paid.");

                // A quantity of zero or less means the whole line. For example, with a line
                // quantity of 3, a request of 0 voids 3, a request of 1 takes the partial branch
                // and a request of 4 throws.
                decimal qty = request.Qty <= 0 ? line.Qty : request.Qty;
                if (qty > line.Qty)
                    throw new InvalidOperationException($"Only {line.Qty:0.##} can be voided.");

                // Shared void values: the reason, the approver and the Voided status.
                var voidParams = new { request.ReasonId, ApprovedBy = (int?)request.ApproverUserId, Voided = PosLineStatus.Voided };
                int voidedId;
                // Partial void: the original line keeps the rest and stays active, and its
                // sub-items stay with it.
                if (qty < line.Qty)
                {
                    // Part of a line: the rest stays, and a copy carries the voided quantity.
                    await cn.ExecuteAsync("UPDATE `TblPosOrderLine` SET `Qty` = `Qty` - @Qty WHERE `Id` = @Id;", new { Qty = qty, Id = line.Id }, transaction);
                    // The copies are numbered after the order's current highest LineNo.
                    int lineNo = await cn.ExecuteScalarAsync<int>(
                        "SELECT COALESCE(MAX(`LineNo`), 0) FROM `TblPosOrderLine` WHERE `OrderId` = @Id;", new { Id = order.Id }, transaction);
                    // The copy of the main line has no parent, takes the voided quantity and the
                    // void values, and its id becomes voidedId.
                    voidedId = await CopyLineAsync(cn, transaction, line.Id, null, qty, ++lineNo, voidParams);
                    // Each live sub-item of the original is copied under the new voided line with
                    // a null quantity and the next line number, in LineNo order.
                    foreach (int subId in (await cn.QueryAsync<int>(
                        "SELECT `Id` FROM `TblPosOrderLine` WHERE `ParentLineId` = @Id AND `Status` = 1 ORDER BY `LineNo`;", new { Id = line.Id }, transaction)).ToList())
                        await CopyLineAsync(cn, transaction, subId, voidedId, null, ++lineNo, voidParams);
                }
                else
                {
                    // Full void: the original id is kept as voidedId. The single update marks the
                    // main line and its live sub-items voided, stamped with the database's UTC
                    // time.
                    voidedId = line.Id;
                    await cn.ExecuteAsync(
                        @"
UPDATE `TblPosOrderLine` SET `Status` = @Voided, `VoidReasonId` = @ReasonId, `VoidApprovedBy` = @ApprovedBy, `VoidedAt` = UTC_TIMESTAMP()
WHERE (`Id` = @Id OR `ParentLineId` = @Id) AND `Status` = 1;",
                        new { voidParams.Voided, voidParams.ReasonId, voidParams.ApprovedBy, Id = line.Id }, transaction);
                }

                // Only the voided group (voidedId and its children) is priced, so the waste covers
                // the voided quantity and not what remains on the order.
                var (mains, facts) = await PriceLinesAsync(cn, transaction, device, order.OrderType, (await cn.QueryAsync<PosOrderLine>(
                    "SELECT * FROM `TblPosOrderLine` WHERE `Id` = @Id OR `ParentLineId` = @Id ORDER BY `LineNo`;", new { Id = voidedId }, transaction)).ToList());

                // The description comes from the first entry of mains. The manager's note is
                // trimmed and added in brackets only when it is not blank.
                string note = $"POS void: order #{order.OrderNo}, {mains[0].Description} x{qty:0.##} - {reason}"
                    + (string.IsNullOrWhiteSpace(request.Note) ? "" : " (" + request.Note.Trim() + ")");
                (int UsageId, string VchNo)? waste = await PostWasteAsync(cn, transaction, device,
                    InvoiceLines(mains).ToList(), facts, preference, note[..Math.Min(1000, note.Length)], userId);
                // When waste posting returns nothing, no WasteUsageId is written.
                if (waste is not null)
                    await cn.ExecuteAsync("UPDATE `TblPosOrderLine` SET `WasteUsageId` = @UsageId WHERE `Id` = @Id OR `ParentLineId` = @Id;",
                        new { UsageId = waste.Value.UsageId, Id = voidedId }, transaction);

                // The void slip, for whoever still holds the item.
                List<string> warnings = await PosPrintQueue.QueueVoidTicketAsync(cn, transaction, device.BranchId, device.TerminalId,
                    order.Id, voidedId, userId);

                // The order is bumped after all line and waste changes.
                await BumpAsync(cn, transaction, order.Id);
                await ActivityLogHelper.LogAsync(cn, transaction, "PosOrder", order.Id, "Voided",
                    $"Order #{order.OrderNo}: {mains[0].Description} x{qty:0.##} voided ({reason}), approved by user {request.ApproverUserId}.", userId);

                transaction.Commit();
                // Printer warnings are joined with spaces into one message, or null when there are
                // none. WasteVchNo is null when no waste was posted.
                return new PosVoidResult
                {
                    WasteVchNo = waste?.VchNo,
                    PrintWarning = warnings.Any() ? string.Join(" ", warnings) : null
                };
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion
    }
}
