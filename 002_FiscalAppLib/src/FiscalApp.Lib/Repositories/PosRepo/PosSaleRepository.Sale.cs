/*
 * Produces a point-of-sale shift's totals report, closes a shift with cash reconciliation and a
 * journal posting, and provides shared helpers for table and delivery orders. CloseShiftAsync
 * locks the shift row and builds the report with BuildShiftReportAsync. It then totals cash per
 * ledger account from the opening float, cash payments and pay-ins/pay-outs, and posts the counted
 * cash, the per-account returns and any variance as journal rows before marking the shift closed,
 * all in one transaction. The order helpers load open orders, take device-based edit locks, guard
 * against double billing, bump row versions and price order lines against the terminal's menu.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.FinancialModels;
using InventoryTransactionType = FiscalApp.Models.InventoryTransactionType;

namespace FiscalApp.Lib.Repositories.PosRepo;

// ============================================================================
// SALE - shifts and orders. Partial of PosSaleRepository.
// ============================================================================
public partial class PosSaleRepository
{
/// <summary>Builds a shift's totals report. Runs on the caller's connection.</summary>
internal static async Task<PosShiftReport> BuildShiftReportAsync(IDbConnection cn, IDbTransaction transaction, PosShift shift)
{
    // Rejected and cancelled invoices are left out of the bill totals and the tender mix below, so
    // a cancelled sale adds nothing to any figure.
    var cancelled = new[] { (int)InvoiceStatus.Rejected, (int)InvoiceStatus.Cancelled };
    // GeneratedAt uses the local clock, while the close itself is stamped with UTC times further
    // down.
    var report = new PosShiftReport { Shift = shift, GeneratedAt = DateTime.Now };

    // Bills (a cancel removes its bill from every total)
    var bills = await cn.QuerySingleAsync<(long Count, decimal Total, decimal Tax, decimal Discount, decimal RoundOff)>(@"
SELECT COUNT(*), COALESCE(SUM(`TotalAmountWithTax`), 0), COALESCE(SUM(`TotalTaxAmount`), 0), COALESCE(SUM(`TotalDiscountAmount`), 0), COALESCE(SUM(`RoundOffAmount`), 0)
FROM `TblInvoiceMaster` WHERE `PosShiftId` = @Id AND `Status` NOT IN @Cancelled;", new { shift.Id, Cancelled = cancelled }, transaction);
    // COUNT(*) comes back as a long and is narrowed to int for the report.
    report.BillCount = (int)bills.Count; report.SalesTotal = bills.Total; report.TaxTotal = bills.Tax;
    report.DiscountTotal = bills.Discount; report.RoundOffTotal = bills.RoundOff;

    // Tender mix (credit notes are negative, and their refunds are not money in)
    report.Tenders = (await cn.QueryAsync<PosShiftTenderLine>(@"
SELECT t.`Name` AS TenderName, t.`TenderType`, COUNT(DISTINCT p.`InvoiceId`) AS Count, SUM(p.`Amount`) AS Amount, SUM(p.`TipAmount`) AS Tips
FROM `TblPosPayment` p
INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = p.`InvoiceId`
WHERE p.`ShiftId` = @Id AND m.`Status` NOT IN @Cancelled AND p.`CreditNoteId` IS NULL
GROUP BY t.`Id`, t.`Name`, t.`TenderType`
ORDER BY t.`SortOrder`;", new { shift.Id, Cancelled = cancelled }, transaction)).ToList();
    // Tips are summed across every tender, not only cash.
    report.TipsTotal = report.Tenders.Sum(t => t.Tips);
    // Cash sales include cash tips because both end up in the drawer. For example, 100 in cash
    // payments plus 5 in tips gives 105.
    report.CashSales = report.Tenders.Where(t => t.TenderType == PosTenderType.Cash).Sum(t => t.Amount + t.Tips);

    // Returns on the shift's receipts
    var refunds = await cn.QuerySingleAsync<(long Count, decimal Total, decimal CashRefunds)>(@"
SELECT COUNT(DISTINCT p.`CreditNoteId`), COALESCE(SUM(-p.`Amount`), 0), COALESCE(SUM(CASE WHEN t.`TenderType` = @Cash THEN -p.`Amount` ELSE 0 END), 0)
FROM `TblPosPayment` p
INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
INNER JOIN `TblCreditNoteMaster` n ON n.`Id` = p.`CreditNoteId`
WHERE p.`ShiftId` = @Id AND n.`Status` <> @Void;", new { shift.Id, Cash = (int)PosTenderType.Cash, Void = (int)DocumentStatus.Void }, transaction);
    // Credit-note payments are stored as negative amounts, so the query negates them. A refund row
    // of -20 adds 20 to RefundTotal, and to CashRefunds when paid in cash. Void credit notes are
    // skipped.
    report.RefundCount = (int)refunds.Count; report.RefundTotal = refunds.Total; report.CashRefunds = refunds.CashRefunds;

    // Pay-ins / pay-outs
    var moves = await cn.QuerySingleAsync<(decimal In, decimal Out)>(@"
SELECT COALESCE(SUM(CASE WHEN `MovementType` = 1 THEN `Amount` END), 0), COALESCE(SUM(CASE WHEN `MovementType` = 2 THEN `Amount` END), 0)
FROM `TblPosCashMovement` WHERE `ShiftId` = @Id;", new { shift.Id }, transaction);
    // The query counts movement type 1 as a pay-in and 2 as a pay-out. Rows of any other type add
    // to neither total.
    report.CashIn = moves.In; report.CashOut = moves.Out;

    // The report is only computed here. Nothing is written, so calling it again inside the same
    // transaction gives the same figures.
    return report;
}

// ====================================================================
// DEVICES AND SHIFTS
// ====================================================================

/// <summary>
/// The manager PIN. The PIN belongs to an active user who holds the
/// <c>POS Manager</c> right.
/// </summary>
private async Task VerifyManagerAsync(IDbConnection cn, IDbTransaction transaction,
    int? approverUserId, string? pin, string what)
{
    // The pattern `is not > 0` rejects a null, zero or negative approver id. A blank PIN is
    // rejected before any query runs.
    if (approverUserId is not > 0 || string.IsNullOrWhiteSpace(pin))
        throw new InvalidOperationException(what + " needs a manager's approval. Enter the manager's PIN.");

    // Only an active user's hash is returned, so an inactive or unknown approver yields null and
    // fails the check below.
    var hash = await cn.ExecuteScalarAsync<string?>(@"
SELECT `PosPinHash` FROM `TblAppUser` WHERE `Id` = @Id AND `IsActive` = 1;",
        new { Id = approverUserId }, transaction);
    // The PIN is checked with BCrypt using a SHA-384 pre-hash and no enhanced entropy. A user with
    // no PIN hash can never approve.
    if (string.IsNullOrEmpty(hash) || !BCrypt.Net.BCrypt.Verify(pin, hash, enhancedEntropy: false, hashType: BCrypt.Net.HashType.SHA384))
        throw new InvalidOperationException("The manager PIN is not correct.");

    // The PIN has signed the approver in for this check: their own role decides.
    var caller = RequestIdentity.AuthenticatedUserId;
    // The request identity is switched to the approver so the rights check judges their role
    // rather than the caller's. The finally block restores the caller even when the check throws.
    RequestIdentity.AuthenticatedUserId = approverUserId;
    try
    {
        // Approval requires the CanAdd right on the POS Manager activity.
        if (!await IsUserAuthorizeAsync(approverUserId.Value, AppActivity.PosManager, RightType.CanAdd))
            throw new InvalidOperationException("That user cannot approve (POS Manager right needed).");
    }
    finally { RequestIdentity.AuthenticatedUserId = caller; }
}

/// <summary>
/// Closes the user's open shift: counts the cash by the account it was
/// taken into, moves it to the main cash / safe account and posts any
/// difference to the cash difference account.
/// </summary>
public async Task<PosShiftReport> CloseShiftAsync(string deviceToken, int userId, PosCloseShiftRequest request)
{
    // The right is checked before any connection or transaction is opened.
    await RequireRightAsync(userId, AppActivity.PosSale, "close a shift");
    // Zero counted cash is allowed and only a negative count is refused. With zero and nothing to
    // return, no journal is posted.
    if (request.CashCounted < 0) throw new InvalidOperationException("The counted cash cannot be negative.");

    using var cn = DapperConnection();
    // The connection is opened only when it is closed, so an already-open connection is reused as
    // is.
    if (cn.State == ConnectionState.Closed) cn.Open();
    using var transaction = cn.BeginTransaction();
    try
    {
        // The device is resolved and the user's presence on that terminal is checked inside the
        // transaction, before the shift is looked up.
        var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
        await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
        var shift = await GetOpenShiftAsync(cn, transaction, userId) ?? throw new InvalidOperationException("You have no open shift.");

        // ===== cash, by where it was taken ==================================
        // Each drawer account gives back what it took, and the counted
        // amount goes to the main cash / safe account.

        var lockedStatus = await cn.ExecuteScalarAsync<int>("SELECT `Status` FROM `TblPosShift` WHERE `Id` = @Id FOR UPDATE;", new { shift.Id }, transaction);
        // The status is re-read under a FOR UPDATE row lock. If two closes run at once, the second
        // waits and then sees Closed here instead of posting a second journal.
        if (lockedStatus == (int)PosShiftStatus.Closed) throw new InvalidOperationException("You have no open shift.");
        // The report is built after the lock is taken, so its totals cannot shift under a
        // concurrent write to this shift.
        var report = await BuildShiftReportAsync(cn, transaction, shift);
        var setting = await LoadSettingAsync(cn, transaction);
        // Both amounts are rounded to four decimals before subtracting. Counted 95.50 against
        // expected 100.00 gives a variance of -4.50, a shortage.
        decimal counted = Math.Round(request.CashCounted, 4);
        decimal expected = Math.Round(report.ExpectedCash, 4);
        decimal variance = counted - expected;

        // A difference bigger than the setting stops for a manager's PIN.
        // Counting exactly on the number does not need one.
        int? approvedBy = null;
        // Only a difference strictly above the limit needs a PIN. With a limit of 5, a variance of
        // -4.50 or -5.00 passes, while -5.01 requires a manager.
        if (Math.Abs(variance) > setting.VarianceApprovalLimit && variance != 0)
        {
            await VerifyManagerAsync(cn, transaction, request.ApproverUserId, request.ApproverPin,
                $"A cash difference of {variance:N2}");
            // The approver is stored on the shift only when a PIN was actually required and
            // verified.
            approvedBy = request.ApproverUserId;
        }

        // account -> net amount to move back into it
        var perAccount = new Dictionary<int, decimal>();
        // Sums amounts per ledger account, so the float, sales and movements that land on the same
        // account merge into one net figure.
        void add(int account, decimal amount)
        {
            // A missing key leaves soFar at zero, so the first amount simply initialises the
            // entry.
            perAccount.TryGetValue(account, out var soFar);
            perAccount[account] = soFar + amount;
        }
        // The opening float is credited back to the cash account of the terminal where the shift
        // was opened.
        if (shift.OpeningFloat != 0)
            add(await TerminalCashAccountAsync(cn, transaction, shift.OpenedOnTerminalId, setting), shift.OpeningFloat);
        // Cash sales are grouped by the account stored on each payment, tips included, excluding
        // cancelled or rejected invoices. Payments can therefore return to different drawer
        // accounts.
        var cashSales = await cn.QueryAsync<(int AccId, decimal Amount)>(@"
SELECT p.`AccId`, SUM(p.`Amount` + p.`TipAmount`)
FROM `TblPosPayment` p
INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = p.`InvoiceId`
WHERE p.`ShiftId` = @Id AND t.`TenderType` = @Cash AND m.`Status` NOT IN @Cancelled
GROUP BY p.`AccId`;",
            new { shift.Id, Cash = (int)PosTenderType.Cash, Cancelled = new[] { (int)InvoiceStatus.Rejected, (int)InvoiceStatus.Cancelled } }, transaction);
        // Each payment account's cash total is added to that account's net.
        foreach (var line in cashSales) add(line.AccId, line.Amount);

        // Movements are grouped per terminal and type so each terminal's cash account can be
        // resolved once per group.
        var moves = await cn.QueryAsync<(int TerminalId, int MovementType, decimal Amount)>(@"
SELECT `TerminalId`, `MovementType`, SUM(`Amount`) FROM `TblPosCashMovement` WHERE `ShiftId` = @Id GROUP BY `TerminalId`, `MovementType`;", new { shift.Id }, transaction);
        // Pay-ins raise the account's net and every other movement type lowers it.
        foreach (var mv in moves)
            add(await TerminalCashAccountAsync(cn, transaction, mv.TerminalId, setting),
                mv.MovementType == (int)PosCashMovementType.PayIn ? mv.Amount : -mv.Amount);

        // ===== journal: shift account <- each drawer ========================
        // Posted before the shift row is stamped closed. If the GL write
        // throws, the rollback leaves the shift open and loses nothing.
        var journal = new List<JournalEntry>();
        // The narration is shared by all rows of this close; the variance row extends it with
        // short or over.
        string text = $"POS shift {shift.Id} - close";
        // When nothing was counted and every account nets to zero, no journal is posted and no
        // accounts need to be configured.
        if (counted != 0 || perAccount.Values.Any(v => v != 0))
        {
            // The main cash / safe account is required only once a posting is needed.
            int shiftAccount = setting.AccIdShiftTransfer ?? throw new InvalidOperationException("Set the main cash / safe account in POS Settings.");
            // The counted cash is debited to the main cash / safe account.
            if (counted != 0)
                journal.Add(ShiftRow("PosShift", shift.Id, shift.BranchId, shiftAccount, counted, 0, text));
            // A positive net is credited to that drawer account (it gives back what it took), and
            // a negative net is debited. A float of 50 plus 200 in sales minus a 30 pay-out
            // credits 220.
            foreach (var (account, net) in perAccount.Where(x => x.Value != 0))
                journal.Add(ShiftRow("PosShift", shift.Id, shift.BranchId, account, net < 0 ? -net : 0, net > 0 ? net : 0, text));
            // A shortage is debited to the difference account and an overage credited. Counting
            // 215 against 220 gives a debit of 215 to the safe and a debit of 5 here, against a
            // drawer credit of 220.
            if (variance != 0)
            {
                int differenceAccount = setting.AccIdCashDifference ?? throw new InvalidOperationException("Set the cash difference account in POS Settings.");
                journal.Add(ShiftRow("PosShift", shift.Id, shift.BranchId, differenceAccount, variance < 0 ? -variance : 0, variance > 0 ? variance : 0,
                    text + " - cash " + (variance < 0 ? "short" : "over")));
            }
            // The rows are posted on this connection and transaction, so a failure rolls back with
            // the rest of the close.
            await PostJournalEntriesAsync1(cn, transaction, journal, true);
        }

        // ===== the shift ==================================================

        await cn.ExecuteAsync(@"
UPDATE `TblPosShift` SET `Status` = @Closed, `ClosedAt` = UTC_TIMESTAMP(), `ClosedOnTerminalId` = @TerminalId, `CashExpected` = @Expected,
    `CashCounted` = @Counted, `CashVariance` = @Variance, `DenominationJson` = @Denominations, `VarianceApprovedBy` = @ApprovedBy, `Note` = @Note
WHERE `Id` = @Id;",
            new { shift.Id, Closed = (int)PosShiftStatus.Closed, device.TerminalId, Expected = expected, Counted = counted, Variance = variance,
                Denominations = request.DenominationJson, ApprovedBy = approvedBy, Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim()[..Math.Min(500, request.Note.Trim().Length)] }, transaction);
        // The activity log is written inside the transaction, so it is kept only if the close
        // commits.
        await ActivityLogHelper.LogAsync(cn, transaction, "PosShift", shift.Id, "Closed",
            $"Shift closed: expected {expected:N2}, counted {counted:N2}, difference {variance:N2}.", userId);

        // The in-memory shift is updated only after the commit succeeds.
        transaction.Commit();
        // ClosedAt is taken from the application's UTC clock, while the stored row uses the
        // database's UTC_TIMESTAMP().
        shift.Status = PosShiftStatus.Closed; shift.CashExpected = expected; shift.CashCounted = counted; shift.CashVariance = variance; shift.ClosedAt = DateTime.UtcNow;
        return report;
    }
    catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
}

// ====================================================================
// ORDERS
// ====================================================================

// ---------------------------------------------------------------------
// SHARED PLUMBING
// ---------------------------------------------------------------------

/// <summary>A terminal by id, not tied to a device.</summary>
private static async Task<DeviceTerminal> LoadTerminalAsync(IDbConnection cn, IDbTransaction transaction, int terminalId)
=> await cn.QuerySingleOrDefaultAsync<DeviceTerminal>(@"
SELECT 0 AS DeviceId, t.`Id` AS TerminalId, t.`Code` AS TerminalCode, t.`Name` AS TerminalName, t.`BranchId`, b.`Name` AS BranchName,
       t.`WarehouseId`, t.`VchTypeId`, t.`CanSettle`, t.`AccIdCash`, t.`QsMenuId`, t.`AllowQs`, t.`TsMenuId`, t.`AllowTs`, t.`DeliveryMenuId`, t.`AllowDelivery`
FROM `TblPosTerminal` t INNER JOIN `TblBranch` b ON b.`Id` = t.`BranchId` WHERE t.`Id` = @Id;", new { Id = terminalId }, transaction)
    ?? throw new InvalidOperationException("The order's terminal no longer exists.");

/// <summary>A table's open order. Table service and delivery.</summary>
private static async Task<PosOrder> LoadOpenTableOrderAsync(IDbConnection cn, IDbTransaction transaction, int orderId, int branchId, bool forUpdate)
{
    // Only order types 2 and 3 in the given branch match. A FOR UPDATE lock is added when the
    // caller intends to change the order.
    var order = await cn.QuerySingleOrDefaultAsync<PosOrder>(
        "SELECT * FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `OrderType` IN (2, 3)" + (forUpdate ? " FOR UPDATE;" : ";"),
        new { Id = orderId, BranchId = branchId }, transaction)
        ?? throw new InvalidOperationException("Order not found.");
    // An order found but no longer in an open status is refused, with its number in the message.
    if (!OpenStatuses.Contains((int)order.Status))
        throw new InvalidOperationException($"Order #{order.OrderNo} is no longer open.");
    return order;
}

/// <summary>
/// Takes the order's pessimistic lock for this device+user. Returns null on
/// success, or the name of whoever holds it. Stale locks are overwritten.
/// </summary>
private static async Task<string?> TryLockAsync(IDbConnection cn, IDbTransaction transaction, int orderId, DeviceTerminal device, int userId)
{
    // The lock is taken when the order is unlocked, already held by this device, or locked longer
    // ago than LockSeconds. A fresh lock held by another device is left untouched.
    await cn.ExecuteAsync(@"
UPDATE `TblPosOrder` SET `LockedByUserId` = @UserId, `LockedByDeviceId` = @DeviceId, `LockedAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id AND `BranchId` = @BranchId
  AND (`LockedByDeviceId` IS NULL OR `LockedByDeviceId` = @DeviceId OR `LockedAt` < UTC_TIMESTAMP() - INTERVAL @Seconds SECOND);",
        new { Id = orderId, device.BranchId, device.DeviceId, UserId = userId, Seconds = LockSeconds }, transaction);
    // The holder is read back after the update, so success is decided by whether this device now
    // owns the row. A missing row yields a default tuple.
    var holder = (await cn.QueryAsync<(int? DeviceId, string? Name)>(@"
SELECT o.`LockedByDeviceId`, u.`Name` FROM `TblPosOrder` o LEFT JOIN `TblAppUser` u ON u.`Id` = o.`LockedByUserId` WHERE o.`Id` = @Id;", new { Id = orderId }, transaction)).FirstOrDefault();
    // Ownership is compared by device, not user. An unknown or null holder name is reported as
    // "another user".
    return holder.DeviceId == device.DeviceId ? null : holder.Name ?? "another user";
}

/// <summary>Throws the standard "being edited elsewhere" message when the lock is held.</summary>
private static async Task EnsureLockAsync(IDbConnection cn, IDbTransaction transaction, int orderId, DeviceTerminal device, int userId)
{
    // Wraps TryLockAsync for callers that must stop rather than show who holds the lock.
    string? otherHolder = await TryLockAsync(cn, transaction, orderId, device, userId);
    if (otherHolder != null) throw new InvalidOperationException("This order is being edited by " + otherHolder + " on another terminal.");
}

/// <summary>Check numbers already invoiced as receipts (the "no double bill" guard).</summary>
private static async Task<List<int>> SettledChecksAsync(IDbConnection cn, IDbTransaction transaction, int orderId)
{
    // The distinct check numbers of live receipts are collected. A null check number marks a
    // receipt covering the whole order.
    var rows = (await cn.QueryAsync<int?>(
        "SELECT DISTINCT `PosCheckNo` FROM `TblInvoiceMaster` WHERE `PosOrderId` = @Id AND `Status` NOT IN @Cancelled;",
        new { Id = orderId, Cancelled = CancelledInvoice }, transaction)).ToList();
    // A whole-order receipt means nothing is left to bill, so any further settlement is refused.
    if (rows.Any(r => r == null)) throw new InvalidOperationException("This order is already paid.");
    // The remaining values are all non-null, since nulls threw above.
    return rows.Select(r => r!.Value).ToList();
}

/// <summary>Bumps the row version (the offer other screens read), optionally setting the status.</summary>
private static Task BumpAsync(IDbConnection cn, IDbTransaction transaction, int orderId, PosOrderStatus? status = null)
=> cn.ExecuteAsync("UPDATE `TblPosOrder` SET `RowVersion` = `RowVersion` + 1" + (status == null ? "" : ", `Status` = @Status") + " WHERE `Id` = @Id;", new { Id = orderId, Status = (int?)status }, transaction);

/// <summary>Prices the lines against the terminal's menu; returns the priced lines and the item facts they used.</summary>
private static async Task<(List<PricedLine> Priced, Dictionary<int, ItemFacts> Facts)> PriceLinesAsync(
    IDbConnection cn, IDbTransaction transaction, DeviceTerminal device, PosOrderMode mode, List<PosOrderLine> lines)
{
    // The menu depends on the terminal and the order mode, so prices can differ between modes.
    var menu = await MenuForAsync(cn, transaction, device, mode);
    var groups = await LoadModifierGroupsAsync(cn, transaction);
    // Item ids are gathered from the order lines, the modifier options and every combo option on
    // the menu, so the facts cover any item pricing may reach. Repeated ids are possible.
    var ids = lines.Where(l => l.ItemId.HasValue).Select(l => l.ItemId!.Value)
        .Concat(groups.SelectMany(g => g.Options).Where(o => o.MenuItemId.HasValue).Select(o => o.MenuItemId!.Value))
        .Concat(menu.Categories.SelectMany(c => c.Buttons).SelectMany(b => b.ComboGroups).SelectMany(g => g.Options).Select(o => o.ItemId));
    var facts = await LoadItemFactsAsync(cn, transaction, ids);
    // The lines are priced on a transient order that carries only the mode and the lines. The
    // facts are returned too, so callers can reuse them.
    return (PriceOrder(new PosOrder { OrderType = mode, Lines = lines }, menu, groups, facts), facts);
}
}
