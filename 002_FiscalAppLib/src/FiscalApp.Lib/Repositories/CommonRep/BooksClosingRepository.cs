/*
 * Manages the books-closing cut-off date and temporary unlocks of closed dates, and keeps an audit
 * trail of both. The reads build either a summary for the current user or a full status screen of
 * unlocks and history. Each write first checks the Financial Closing Modify right and a non-blank
 * reason. It then opens a transaction, validates against the current rows, changes the data and
 * inserts a TblBooksClosingLog row through the shared LogAsync helper. The change and its log row
 * commit together or roll back together. An unlock covers a date range, either for one user or for
 * everyone, and it ends by expiry or by an explicit close.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>
/// Dapper implementation of <see cref="IBooksClosingRepository"/>. The closing cut-off lives
/// in <c>TblPreference.BooksClosedUpTo</c>; unlocks are rows in <c>TblBooksUnlock</c>; changes
/// to either are logged in <c>TblBooksClosingLog</c>.
/// </summary>
public class BooksClosingRepository : RepoBase, IBooksClosingRepository
{
    public BooksClosingRepository(ITenantContext tenantContext) : base(tenantContext) { }

    // ---- Reads ----------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<BooksClosingInfo> GetInfoAsync()
    {
        using var cn = DapperConnection();
        var info = new BooksClosingInfo
        {
            ClosedUpTo = await BooksClosingGuard.GetClosedUpToAsync(cn)
        };
        // Unlocks are looked up only when a cut-off exists. With no closing date nothing is
        // locked, so Unlocked is not filled here.
        if (info.ClosedUpTo != null)
        {
            // Returns only unlocks that are still open, meaning not closed and not expired by the
            // server's UTC clock. Each must apply to everyone (null UserId) or to the
            // authenticated user.
            info.Unlocked = (await cn.QueryAsync<BooksUnlockRange>(@"
SELECT `FromDate`, `ToDate` FROM `TblBooksUnlock`
WHERE `ClosedAt` IS NULL AND `ExpiresAt` > UTC_TIMESTAMP() AND (`UserId` IS NULL OR `UserId` = @UserId);",
                new { UserId = tenantContext.AuthenticatedUserId })).ToList();
        }
        return info;
    }

    /// <inheritdoc />
    public async Task<BooksClosingStatus> GetStatusAsync()
    {
        using var cn = DapperConnection();
        var status = new BooksClosingStatus
        {
            ClosedUpTo = await BooksClosingGuard.GetClosedUpToAsync(cn)
        };

        // Returns open unlocks plus those that ended in the last 30 days, judged by ClosedAt when
        // it is set and by ExpiresAt otherwise. Open ones sort first, then the newest, capped at
        // 50 rows. The left joins leave a name null when its user row is missing.
        status.Unlocks = (await cn.QueryAsync<BooksUnlock>(@"
SELECT u.*, au.`Name` AS UserName, ad.`Name` AS AddedByName, cl.`Name` AS ClosedByName
FROM `TblBooksUnlock` u
LEFT JOIN `TblAppUser` au ON au.`Id` = u.`UserId`
LEFT JOIN `TblAppUser` ad ON ad.`Id` = u.`UserIdAdd`
LEFT JOIN `TblAppUser` cl ON cl.`Id` = u.`UserIdClosed`
WHERE (u.`ClosedAt` IS NULL AND u.`ExpiresAt` > UTC_TIMESTAMP())
   OR COALESCE(u.`ClosedAt`, u.`ExpiresAt`) > UTC_TIMESTAMP() - INTERVAL 30 DAY
ORDER BY (u.`ClosedAt` IS NULL AND u.`ExpiresAt` > UTC_TIMESTAMP()) DESC, u.`CreatedAt` DESC
LIMIT 50;")).ToList();

        // One server clock for the whole screen, instead of asking whether each unlock is open.
        var now = await cn.ExecuteScalarAsync<DateTime>("SELECT UTC_TIMESTAMP();");
        // Applies the same rule as the SQL open test using the single timestamp. For example,
        // ExpiresAt at 10:00 with now at 09:59 gives true.
        foreach (var unlock in status.Unlocks)
            unlock.IsOpen = unlock.ClosedAt == null && unlock.ExpiresAt > now;

        // Returns the latest 200 log entries, newest first, with Id breaking ties between equal
        // CreatedAt values. Unlock actions get their date range and target user name through
        // UnlockId. SetDate rows have no UnlockId, so those columns stay null.
        status.History = (await cn.QueryAsync<BooksClosingLog>(@"
SELECT l.*, au.`Name` AS UserName, u.`FromDate` AS UnlockFromDate, u.`ToDate` AS UnlockToDate, uu.`Name` AS UnlockUserName
FROM `TblBooksClosingLog` l
LEFT JOIN `TblAppUser` au ON au.`Id` = l.`UserIdAdd`
LEFT JOIN `TblBooksUnlock` u ON u.`Id` = l.`UnlockId`
LEFT JOIN `TblAppUser` uu ON uu.`Id` = u.`UserId`
ORDER BY l.`CreatedAt` DESC, l.`Id` DESC
LIMIT 200;")).ToList();

        return status;
    }

    // ---- Writes ---------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<bool> SetClosingDateAsync(SetBooksClosingRequest request)
    {
        // The authorisation and reason checks run before any connection is opened, so a refused
        // request touches no data.
        await EnsureAuthorizedAsync(request.UserId);
        var reason = RequireReason(request.Reason);
        // A null ClosedUpTo stays null and means clearing the cut-off. Any time part is dropped,
        // so 15:30 on a given day becomes midnight of that day.
        var newDate = request.ClosedUpTo?.Date;

        // A null date compares as false, so clearing the cut-off is never rejected here. The
        // comparison uses the local date of the machine running this code.
        if (newDate > DateTime.Today)
            // A closing date in the future would lock out unposted work.
            throw new InvalidOperationException("The closing date can't be in the future.");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // FOR UPDATE blocks concurrent changes, so a log entry (old date, new date) always matches.
            var oldDate = await cn.ExecuteScalarAsync<DateTime?>(
                "SELECT `BooksClosedUpTo` FROM `TblPreference` WHERE `Id` = 1 FOR UPDATE;",
                transaction: transaction);

            // The same date again is a mistake to surface, not a silent no-op.
            if (oldDate?.Date == newDate)
                throw new InvalidOperationException(newDate == null
                    ? "The books are not closed."
                    : $"The books are already closed up to {newDate:dd MMM yyyy}.");

            // This is reached only when the date really changes, including setting it from none or
            // clearing it. The earlier equality test also matches two nulls, so clearing an unset
            // cut-off fails with "not closed". Preference row Id 1 holds the cut-off.
            await cn.ExecuteAsync(
                "UPDATE `TblPreference` SET `BooksClosedUpTo` = @Date WHERE `Id` = 1;",
                new { Date = newDate }, transaction);
            // The old and new dates are logged inside the same transaction, so the change and its
            // record commit or roll back together.
            await LogAsync(cn, transaction, BooksClosingAction.SetDate, oldDate?.Date, newDate, null, reason, request.UserId);

            transaction.Commit();
            return true;
        }
        catch
        {
            // Undoes the update and the log insert together, then rethrows the original exception
            // unchanged.
            transaction.Rollback();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<int> OpenUnlockAsync(OpenBooksUnlockRequest request)
    {
        await EnsureAuthorizedAsync(request.UserId);
        var reason = RequireReason(request.Reason);
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        // Dates are compared without time, so From equal to To is a one-day unlock.
        if (to < from)
            throw new InvalidOperationException("The unlock 'To' date is before the 'From' date.");
        // Hours must lie between 1 and 720 (24 × 30). For example, 48 passes, while 0 or 721
        // throws.
        if (request.Hours < 1 || request.Hours > 24 * 30)
            // Bounded on purpose: an unlock is a deliberate, short-lived exception, never a
            // way of keeping the books permanently open.
            throw new InvalidOperationException("An unlock can stay open from 1 hour to 30 days.");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The cut-off is read through the transaction; with none set, the request fails. For
            // example, with a cut-off at the end of March, a mid-March to mid-April request passes
            // and To is clamped to the end of March. A From in April throws.
            var closedUpTo = await BooksClosingGuard.GetClosedUpToAsync(cn, transaction);
            if (closedUpTo == null)
                throw new InvalidOperationException("The books are not closed, so there is nothing to unlock.");
            if (from > closedUpTo.Value.Date)
                // Those dates are already open; an unlock there would be meaningless clutter.
                throw new InvalidOperationException($"The books are closed up to {closedUpTo.Value:dd MMM yyyy}; dates after that are already open.");
            // 'To' is clamped, not rejected, so "unlock these dates, if they are still closed" just works.
            if (to > closedUpTo.Value.Date) to = closedUpTo.Value.Date;

            // A null, zero or negative ForUserId means an unlock for every user, stored as a null
            // UserId. A positive id must name a user with IsActive = 1. A missing user reads as
            // null and is refused.
            if (request.ForUserId is > 0)
            {
                var forUserActive = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `IsActive` FROM `TblAppUser` WHERE `Id` = @Id;",
                    new { Id = request.ForUserId }, transaction);
                if (forUserActive != 1)
                    throw new InvalidOperationException("The selected user is not an active user.");
            }

            // The expiry is computed from the database clock in UTC, matching the open checks
            // against UTC_TIMESTAMP(). LAST_INSERT_ID() in the same batch returns the new row's
            // Id.
            var id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblBooksUnlock` (`FromDate`, `ToDate`, `UserId`, `ExpiresAt`, `Reason`, `UserIdAdd`)
VALUES (@From, @To, @ForUserId, UTC_TIMESTAMP() + INTERVAL @Hours HOUR, @Reason, @UserId);
SELECT LAST_INSERT_ID();", new
            {
                From = from,
                To = to,
                ForUserId = request.ForUserId is > 0 ? request.ForUserId : (int?)null,
                request.Hours,
                Reason = reason,
                request.UserId
            }, transaction);

            // Unlock log rows carry no dates; GetStatusAsync reads the range back through
            // UnlockId.
            await LogAsync(cn, transaction, BooksClosingAction.Unlock, null, null, id, reason, request.UserId);

            transaction.Commit();
            return id;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> CloseUnlockAsync(int id, CloseBooksUnlockRequest request)
    {
        // Closing an unlock needs the same right and a reason, just as opening one does.
        await EnsureAuthorizedAsync(request.UserId);
        var reason = RequireReason(request.Reason);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The WHERE restates "still open" so a concurrent close can't end it twice, and the
            // row count tells this caller whether they won.
            var affected = await cn.ExecuteAsync(@"
UPDATE `TblBooksUnlock` SET `ClosedAt` = UTC_TIMESTAMP(), `UserIdClosed` = @UserId
WHERE `Id` = @Id AND `ClosedAt` IS NULL AND `ExpiresAt` > UTC_TIMESTAMP();", new { Id = id, request.UserId }, transaction);
            // Zero rows means the id does not exist, was already closed or has expired. All three
            // cases get the same message, and nothing is logged.
            if (affected == 0)
                throw new InvalidOperationException("This unlock has already ended.");

            await LogAsync(cn, transaction, BooksClosingAction.CloseUnlock, null, null, id, reason, request.UserId);
            transaction.Commit();
            return true;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    // ---- Helpers --------------------------------------------------------------------------

    private async Task EnsureAuthorizedAsync(int userId)
    {
        // Throws UnauthorizedAccessException rather than InvalidOperationException, so callers can
        // tell a missing right from a rejected request.
        if (!await IsUserAuthorizeAsync(userId, FiscalApp.Models.AppActivity.FinancialClosing, FiscalApp.Models.RightType.Modify))
            throw new UnauthorizedAccessException("Not authorised: the Financial Closing Modify right is required.");
    }

    private static string RequireReason(string reason)
    {
        // A null reason becomes empty, and a reason of only whitespace throws. For example, "
        // late entry  " is stored as "late entry". Longer reasons are cut to their first 500
        // characters rather than rejected.
        var trimmed = (reason ?? "").Trim();
        if (trimmed.Length == 0) throw new InvalidOperationException("A reason is required.");
        return trimmed.Length > 500 ? trimmed[..500] : trimmed;
    }

    private static Task LogAsync(IDbConnection cn, IDbTransaction transaction, BooksClosingAction action,
        DateTime? oldDate, DateTime? newDate, int? unlockId, string reason, int userId)
    {
        // Returns Dapper's task without awaiting it; the caller awaits it. The action enum is
        // stored as its integer value.
        return cn.ExecuteAsync(@"
INSERT INTO `TblBooksClosingLog` (`Action`, `OldDate`, `NewDate`, `UnlockId`, `Reason`, `UserIdAdd`)
VALUES (@Action, @OldDate, @NewDate, @UnlockId, @Reason, @UserId);",
            new { Action = (int)action, OldDate = oldDate, NewDate = newDate, UnlockId = unlockId, Reason = reason, UserId = userId }, transaction);
    }
}
