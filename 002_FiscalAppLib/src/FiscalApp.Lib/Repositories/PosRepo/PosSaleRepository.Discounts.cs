using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;


namespace FiscalApp.Lib.Repositories.PosRepo;

public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    // =========================================================================
    // DISCOUNTS — loading presets and resolving what a till chose
    // =========================================================================
    //
    // A discount on the catalog screen always carries the chosen preset's Id.
    // Percentages are computed twice, deliberately: the catalog computes them
    // live as the cashier works, and they are recomputed here from the current
    // preset definitions when the sale lands — so the totals that get fiscal-
    // ized are always derived from data the server itself read, never from a
    // client that may be out of date.

    /// <summary>
    /// Discount presets — the given ones, or every active one when none are
    /// given — with the items, groups and terminals each names attached.
    /// Each discount can then be tested against any number of lines with
    /// <see cref="PosDiscount.AppliesToItem"/>.
    /// </summary>
    private static async Task<List<PosDiscount>> LoadDiscountsAsync(
        IDbConnection cn, IDbTransaction transaction, IEnumerable<int>? ids = null)
    {
        // Duplicate ids are dropped before the query. A non-null but empty list still takes the IN
        // branch, not the active-only one. Inactive presets asked for by id are loaded too, and
        // WhyNotAvailable then refuses them.
        var idList = ids?.Distinct().ToArray();
        var discounts = (await cn.QueryAsync<PosDiscount>(
            "SELECT * FROM `TblPosDiscount`" +
            (idList != null ? " WHERE `Id` IN @Ids" : " WHERE `IsActive` = 1") +
            " ORDER BY `SortOrder`, `Name`;", new { Ids = idList ?? [] }, transaction)).ToList();
        if (!discounts.Any()) return discounts;

        // Target types: 1 = item, 2 = POS group, 3 = terminal.
        var targets = (await cn.QueryAsync<(int DiscountId, int TargetType, int TargetId)>(
            "SELECT `DiscountId`, `TargetType`, `TargetId` FROM `TblPosDiscountTarget` WHERE `DiscountId` IN @Ids;",
            new { Ids = discounts.Select(d => d.Id).ToArray() }, transaction)).ToList();
        foreach (var d in discounts)
        {
            // Target rows of any other type are ignored.
            d.ItemIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == 1).Select(t => t.TargetId).ToList();
            d.PosGroupIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == 2).Select(t => t.TargetId).ToList();
            d.TerminalIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == 3).Select(t => t.TargetId).ToList();
        }
        return discounts;
    }

    /// <summary>
    /// The active discounts a terminal can hand out: those tied to no
    /// terminal and those tied to this one.
    /// </summary>
    private static async Task<List<PosDiscount>> LoadTerminalDiscountsAsync(
        IDbConnection cn, IDbTransaction? transaction, int terminalId)
        => (await LoadDiscountsAsync(cn, transaction))
            .Where(d => !d.TerminalIds.Any() || d.TerminalIds.Contains(terminalId)).ToList();

    /// <summary>
    /// Why a preset cannot be used at the moment, or null when it can.
    /// </summary>
    private static string? WhyNotAvailable(PosDiscount d, int terminalId, DateTime localNow)
    {
        if (!d.IsActive) return d.Name + " is inactive.";
        if (d.TerminalIds.Any() && !d.TerminalIds.Contains(terminalId)) return d.Name + " cannot be used on this terminal.";
        // Only the dates are compared, so the preset works all day on both ValidFrom and ValidTo.
        if (d.ValidFrom.HasValue && localNow.Date < d.ValidFrom.Value.Date) return $"{d.Name} starts on {d.ValidFrom:dd MMM yyyy}.";
        if (d.ValidTo.HasValue && localNow.Date > d.ValidTo.Value.Date) return $"{d.Name} ended on {d.ValidTo:dd MMM yyyy}.";
        // Bit n of DaysOfWeek stands for DayOfWeek n, with Sunday as bit 0. Monday to Friday is 62
        // (bits 1 to 5), and a mask of 0 blocks every day.
        if ((d.DaysOfWeek & (1 << (int)localNow.DayOfWeek)) == 0) return d.Name + " is not valid today.";
        // A time window applies only when both bounds are set; a single bound is ignored.
        if (d.TimeFrom.HasValue && d.TimeTo.HasValue)
        {
            TimeSpan from = d.TimeFrom.Value, to = d.TimeTo.Value, now = localNow.TimeOfDay;
            // Both ends count as inside. When from is later than to, the window runs over
            // midnight: 22:00 to 02:00 takes 23:30 and 01:30 but not 12:00. Equal times allow only
            // that one moment.
            bool within = from <= to
                ? now >= from && now <= to   // e.g. lunch hours
                : now >= from || now <= to;  // wraps midnight, e.g. evening
            if (!within) return $"{d.Name} is valid from {from:hh\\:mm} to {to:hh\\:mm}.";
        }
        return null;
    }

    /// <summary>
    /// Resolves an order's picked discounts to full presets and checks each
    /// against its rules, refusing the sale when one no longer exists or no
    /// longer fits. The second element is who approved a discount that needs
    /// the manager.
    /// </summary>
    private async Task<List<(PosDiscount discount, int? approvedBy)>> ResolveQsDiscountsAsync(
        IDbConnection cn, IDbTransaction? transaction, DeviceTerminal device, PosOrder order, bool verifyApprovals)
    {
        // One pick per preset: a grid that double-taps should not be able to
        // stack the same discount twice.
        var picks = (order.Discounts ?? []).GroupBy(d => d.DiscountId).Select(g => g.First()).ToList();
        if (!picks.Any()) return [];

        var presets = (await LoadDiscountsAsync(cn, transaction, picks.Select(p => p.DiscountId)))
            .ToDictionary(d => d.Id);

        var result = new List<(PosDiscount, int?)>();
        foreach (var pick in picks)
        {
            // A picked id with no preset row fails the whole sale rather than being dropped.
            if (!presets.TryGetValue(pick.DiscountId, out var preset))
                throw new InvalidOperationException("One of the discounts no longer exists.");

            string? why = WhyNotAvailable(preset, device.TerminalId, LocalNow);
            if (why != null) throw new InvalidOperationException(why);

            int? approvedBy = null;
            if (preset.RequiresApproval)
            {
                // Without verification, or outside a transaction, only a positive ApprovedBy id is
                // required and no PIN is checked.
                if (verifyApprovals && transaction != null)
                    await VerifyManagerAsync(cn, transaction, pick.ApprovedBy, pick.ApproverPin, "The discount " + preset.Name);
                else if (pick.ApprovedBy == null || pick.ApprovedBy <= 0)
                    throw new InvalidOperationException("The discount " + preset.Name + " needs a manager's approval.");
                // Whichever branch ran, the id stamped is the one the till sent.
                approvedBy = pick.ApprovedBy;
            }

            result.Add((preset, approvedBy));
        }
        return result;
    }

    /// <summary>
    /// The discounts already stored on an order, with their presets, in the
    /// order they were given — leaving out fixed whole-bill discounts that
    /// already carry an amount.
    /// </summary>
    private static async Task<List<KeptDiscount>> KeptDiscountsAsync(IDbConnection cn, IDbTransaction? transaction, int orderId)
    {
        var rows = (await cn.QueryAsync<KeptDiscount>(
            "SELECT `Id`, `DiscountId`, `Amount`, `ApprovedBy` FROM `TblPosOrderDiscount`" +
            " WHERE `OrderId` = @Id ORDER BY `Sequence`, `Id`;", new { Id = orderId }, transaction)).ToList();
        if (!rows.Any()) return rows;

        var presets = (await LoadDiscountsAsync(cn, transaction, rows.Select(r => r.DiscountId)))
            .ToDictionary(d => d.Id);
        foreach (var r in rows) r.Preset = presets[r.DiscountId];
        // A fixed whole-bill discount whose amount is above zero has already been given. Leaving
        // it out keeps it from being worked out a second time.
        return rows.Where(r => !(r.Preset is { Scope: PosDiscountScope.Document, DiscountType: PosDiscountType.Amount } && r.Amount > 0m)).ToList();
    }

    /// <summary>
    /// Works out the chosen presets against the current lines, returning how
    /// much each hands out: an item preset against each group of lines it
    /// applies to, spread over the group's lines; a whole-bill preset against
    /// what the lines have left, carried as the document discount.
    /// </summary>
    /// <remarks>
    /// The totals that go to the printer are always worked out here, from the
    /// line amounts this sale stored, never from whatever the till last showed.
    /// </remarks>
    private static List<decimal> ApplyPresets(
        InvoiceMaster invoice, List<PricedLine> lines, IReadOnlyList<PosDiscount> presets,
        Dictionary<int, ItemFacts> items, Preference preference)
    {
        // Amounts round to 2 to 4 places whatever the preference says: 6 becomes 4 and 0 becomes
        // 2. Working values keep 4 places until the end.
        int dec = Math.Clamp(preference.AmountDecimalPlaces, 2, 4);
        var details = invoice.Details;

        // Recomputed from the quantity and the unit price this sale posts —
        // never from the amount the client stamped on a line.
        decimal[] gross = details.Select(dt => Math.Round(dt.Quantity * dt.UnitPrice, 4)).ToArray();

        // The item discounts each line carries so far.
        var lineDisc = new decimal[details.Count];

        // What is left of a line once the item discounts so far are off.
        decimal Left(int i) => gross[i] - lineDisc[i];

        // A line and the lines that hang off it form one group; an item
        // discount is spread over the whole group.
        var groups = new List<(PricedLine Line, List<int> Idx)>();
        for (int i = 0; i < lines.Count; i++)
        {
            // A line with a Parent joins the group opened last, so children must follow their
            // parent in lines. A child at index 0 opens a group of its own. Indices into lines are
            // also used on details, so both lists must line up one to one.
            if (lines[i].Parent == null || groups.Count == 0) groups.Add((lines[i], new List<int> { i }));
            else groups[^1].Idx.Add(i);
        }

        var presetRaw = new decimal[presets.Count];

        // Item presets first, each on what earlier presets left of a line:
        // percentages of that, flat figures per unit and never above it.
        for (int p = 0; p < presets.Count; p++)
        {
            var d = presets[p];
            if (d.Scope == PosDiscountScope.Document) continue;
            // A line without an ItemId is tested as item 0, and an item missing from items has no
            // POS group.
            foreach (var g in groups.Where(g => d.AppliesToItem(g.Line.Line.ItemId ?? 0, items.GetValueOrDefault(g.Line.Line.ItemId ?? 0)?.PosGroupId)))
            {
                decimal basis = g.Idx.Sum(Left);
                // Skipped when nothing is left, which also keeps the division by basis below from
                // hitting zero.
                if (basis <= 0) continue;
                // A flat preset counts per unit of the group's line: 2 off at a TotalQty of 3
                // targets 6, but never more than the basis.
                decimal target = d.DiscountType == PosDiscountType.Percentage
                    ? basis * d.Value / 100m
                    : Math.Min(d.Value * g.Line.TotalQty, basis);
                target = Math.Round(target, 4);

                decimal spread = 0m;
                for (int k = 0; k < g.Idx.Count; k++)
                {
                    int i = g.Idx[k];
                    // The last line of a group takes the target minus what the others got, so
                    // rounding never loses or adds a fraction. Example: a parent with 20 left and
                    // a child with 10 left, at 10%, give a target of 3. The parent gets round(3 ×
                    // 20 / 30) = 2 and the child the remaining 1.
                    decimal share = k == g.Idx.Count - 1
                        ? target - spread
                        : Math.Round(target * Left(i) / basis, 4);
                    // Capped at what the line has left, so no line goes below zero. The spread can
                    // then fall short of the target, and presetRaw records only what was actually
                    // handed out.
                    share = Math.Min(share, Left(i));
                    lineDisc[i] += share;
                    spread += share;
                }
                presetRaw[p] += spread;
            }
        }

        // Whole-bill presets then come off what the lines have left: later
        // presets on what earlier ones left behind, and a flat figure never
        // below zero.
        decimal subtotal = Enumerable.Range(0, details.Count).Sum(Left);
        decimal documentDiscount = 0m;
        for (int p = 0; p < presets.Count; p++)
        {
            var d = presets[p];
            if (d.Scope != PosDiscountScope.Document) continue;
            // Once earlier presets bring the subtotal to zero, later whole-bill presets give
            // nothing and record 0.
            if (subtotal <= 0) continue;
            // Whole-bill presets compound. From a subtotal of 100, a 10% preset cuts 10 and a flat
            // 5 after it cuts 5 from the remaining 90, leaving 85. A flat figure above the
            // subtotal cuts only what is left.
            decimal cut = Math.Round(d.DiscountType == PosDiscountType.Percentage
                ? subtotal * d.Value / 100m
                : Math.Min(d.Value, subtotal), 4);
            subtotal -= cut;
            documentDiscount += cut;
            presetRaw[p] += cut;
        }

        // Item discounts go on the lines, whole-bill discounts on the document.
        for (int i = 0; i < details.Count; i++)
            details[i].LineDiscount = Math.Round(lineDisc[i], dec, MidpointRounding.AwayFromZero);
        // Percentages were already turned into an amount above, so the document discount is always
        // stored as a value.
        invoice.DocumentDiscountType = DiscountType.Value;
        invoice.DocumentDiscountValue = Math.Round(documentDiscount, dec, MidpointRounding.AwayFromZero);
        // Each preset's figure is rounded on its own, so their sum can differ by a rounding step
        // from the stored line and document discounts.
        return presetRaw.Select(v => Math.Round(v, dec, MidpointRounding.AwayFromZero)).ToList();
    }

    // =========================================================================
    // DISCOUNTS ON A SAVED CHECK
    // =========================================================================
    // A waiter gives a discount on the table's open check by picking a preset;
    // a manager is asked only when the preset calls for one. The amount is
    // stored as zero and worked out when the check settles.

    /// <summary>Adds one of this account's discounts to an open check.</summary>
    public async Task ApplyDiscountAsync(string deviceToken, int userId, PosApplyDiscountRequest request)
    {
        // The right is checked before any connection is opened.
        await RequireRightAsync(userId, AppActivity.PosApplyDiscount, "apply discounts");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
            var order = await LoadOpenTableOrderAsync(cn, transaction, request.OrderId, device.BranchId, true);
            await EnsureLockAsync(cn, transaction, order.Id, device, userId);

            var presets = await LoadDiscountsAsync(cn, transaction, new[] { request.DiscountId });
            var preset = presets.FirstOrDefault() ?? throw new InvalidOperationException("Discount not found.");
            string? why = WhyNotAvailable(preset, device.TerminalId, LocalNow);
            if (why != null) throw new InvalidOperationException(why);

            // One row per preset per order, so a second pick of the same preset is refused, not
            // stacked.
            bool already = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblPosOrderDiscount` WHERE `OrderId` = @OrderId AND `DiscountId` = @DiscountId;",
                new { OrderId = order.Id, DiscountId = request.DiscountId }, transaction) > 0;
            if (already) throw new InvalidOperationException(preset.Name + " is already on this order.");

            // The preset decides whether a manager is wanted; the approving
            // manager's id is what gets stamped on the row.
            int? approvedBy = null;
            if (preset.RequiresApproval)
            {
                await VerifyManagerAsync(cn, transaction, request.ApproverUserId, request.ApproverPin,
                    "The discount " + preset.Name);
                approvedBy = request.ApproverUserId;
            }

            // Sequence is one past the highest on the order, starting at 1. KeptDiscountsAsync
            // returns the discounts in this order, and that matters because later presets work on
            // what earlier ones left.
            int sortOrder = 1 + await cn.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(`Sequence`), 0) FROM `TblPosOrderDiscount` WHERE `OrderId` = @Id;",
                new { Id = order.Id }, transaction);
            await cn.ExecuteAsync(@"
INSERT INTO `TblPosOrderDiscount` (`OrderId`, `DiscountId`, `Sequence`, `Amount`, `ApprovedBy`, `AppliedByUserId`)
VALUES (@OrderId, @DiscountId, @Sequence, 0, @ApprovedBy, @UserId);",
                new
                {
                    OrderId = order.Id,
                    DiscountId = request.DiscountId,
                    Sequence = sortOrder,
                    ApprovedBy = approvedBy,
                    UserId = userId,
                }, transaction);

            // The check has changed.
            await BumpAsync(cn, transaction, order.Id);
            await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction,
                "PosOrder", order.Id, "Discount",
                $"Order #{order.OrderNo}: discount {preset.Name} ({preset.ValueText}) applied" +
                (approvedBy.HasValue ? $", approved by user {approvedBy}" : "") + ".",
                userId);
            transaction.Commit();
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The transaction is rolled back before rethrowing. Callers get a plain Exception with
            // the same message and the original exception as InnerException.
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Takes a discount back off an open check.
    /// </summary>
    public async Task RemoveDiscountAsync(string deviceToken, int userId, int orderId, int orderDiscountId)
    {
        await RequireRightAsync(userId, AppActivity.PosApplyDiscount, "remove discounts");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
            await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
            var order = await LoadOpenTableOrderAsync(cn, transaction, orderId, device.BranchId, true);
            await EnsureLockAsync(cn, transaction, order.Id, device, userId);

            // A discount that already carries an amount was given on a paid
            // check and stays.
            decimal? given = await cn.ExecuteScalarAsync<decimal?>(
                "SELECT `Amount` FROM `TblPosOrderDiscount` WHERE `Id` = @Id AND `OrderId` = @OrderId;",
                new { Id = orderDiscountId, OrderId = order.Id }, transaction);
            // Null when the row is gone or belongs to another order, so one order's discount
            // cannot be removed through another order.
            if (given == null) throw new InvalidOperationException("That discount is no longer on this order.");
            if (given > 0m) throw new InvalidOperationException(
                "This discount was already given on a paid check, so it stays.");

            // The delete matches on Id alone; the check above, in the same transaction, already
            // tied the row to this order.
            await cn.ExecuteAsync("DELETE FROM `TblPosOrderDiscount` WHERE `Id` = @Id;", new { Id = orderDiscountId }, transaction);
            // The check has changed.
            await BumpAsync(cn, transaction, order.Id);
            transaction.Commit();
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// After the sale has landed in its own transaction: the kitchen copies
    /// first, then the receipt — one batch, so the worker picks up the
    /// receipt already knowing whether it should open the cash drawer.
    /// </summary>
    /// <remarks>
    /// A printing problem must not undo a sale that has already been saved:
    /// it comes back as a warning instead.
    /// </remarks>
    private async Task<(bool ReceiptQueued, string? Warning)> QueuePrintsAfterSettleAsync(
        int branchId, int terminalId, int invoiceId, int orderId, int userId)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var warnings = await PosPrintQueue.QueueKitchenTicketsAsync(cn, transaction, branchId, terminalId, orderId, userId);

            // The drawer opens only for tender taken in notes or coin.
            bool opensDrawer = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosPayment` p INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
WHERE p.`InvoiceId` = @Id AND t.`OpensDrawer` = 1;", new { Id = invoiceId }, transaction) > 0;
            bool queued = await PosPrintQueue.QueueReceiptAsync(cn, transaction, terminalId, invoiceId, opensDrawer, false, userId);

            transaction.Commit();
            // Kitchen warnings come back joined by spaces, or null when there are none.
            return (queued, warnings.Any() ? string.Join(" ", warnings) : null);
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // Failures here return a warning instead of throwing. The kitchen tickets are rolled
            // back together with the receipt.
            return (false, "The sale is saved, but printing could not be queued: " + ex.Message);
        }
    }

    /// <summary>
    /// Prints the receipt again. Reprinting a receipt that has already
    /// printed needs the POS Manager right.
    /// </summary>
    public async Task<bool> ReprintReceiptAsync(string deviceToken, int userId, int invoiceId)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        var device = await ResolveDeviceAsync(cn, null, deviceToken);
        await EnsureUserOnTerminalAsync(cn, null, device, userId);

        // The receipt must be one of this branch's till sales.
        bool exists = await cn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM `TblInvoiceMaster` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `PosOrderId` IS NOT NULL;",
            new { Id = invoiceId, BranchId = device.BranchId }) == 0;
        // True when no invoice of this branch with a POS order matches the id.
        if (exists) throw new InvalidOperationException("Receipt not found.");
        // With no receipt printer, the call returns false before any right is checked.
        if (!await PosPrintQueue.HasReceiptPrinterAsync(cn, null, device.TerminalId)) return false;

        // Counts the first print and every reprint, so any earlier job makes this one a reprint.
        int printed = await cn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM `TblPosPrintJob` WHERE `RefType` IN (@Sale, @Reprint) AND `RefId` = @Id;",
            new { Sale = "Invoice", Reprint = "InvoiceReprint", Id = invoiceId });
        bool alreadyPrinted = printed > 0;
        // A second copy needs the manager's right.
        if (alreadyPrinted && !await IsUserAuthorizeAsync(userId, AppActivity.PosManager, RightType.GrandAuthorities))
            throw new UnauthorizedAccessException("Reprinting a receipt needs the POS Manager right.");
        // A reprint never opens the drawer.
        return await PosPrintQueue.QueueReceiptAsync(cn, null, device.TerminalId, invoiceId, false, alreadyPrinted, userId);
    }
}
