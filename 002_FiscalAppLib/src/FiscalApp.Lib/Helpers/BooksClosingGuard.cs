/*
 * Rejects entries dated on or before the books-closed date in TblPreference, unless an active
 * unlock window covers that date. EnsureOpenAsync holds the check. The ref-based variants first
 * read a document's dates from the journal or the stock ledger, then pass them to it.
 * RequestUserId is kept per async flow, so a window granted to one user applies only to that
 * user's requests.
 */
using System.Data;
using System.Threading;
using Dapper;
using MySqlConnector;

namespace FiscalApp.Lib.Helpers;

// Library-wide block for posting entries into a closed period.
public static class BooksClosingGuard
{
    /// <summary>
    /// AsyncLocal keeps the value per async call flow, so a value set before awaiting the guard
    /// flows into it.
    /// </summary>
    private static readonly AsyncLocal<int?> _requestUserId = new();

    public static int? RequestUserId
    {
        get => _requestUserId.Value;
        set => _requestUserId.Value = value;
    }

    public static async Task EnsureOpenAsync(
        IDbConnection cn, IDbTransaction? transaction, IEnumerable<DateTime> dates, string action = "posted")
    {
        var distinct = dates.Select(d => d.Date).Distinct().ToList();
        if (distinct.Count == 0) return;

        var closedUpTo = await GetClosedUpToAsync(cn, transaction);
        if (closedUpTo == null) return;

        // Only dates on or before the closing date need an unlock. When every date falls after it,
        // the window query never runs.
        var locked = distinct.Where(d => d <= closedUpTo.Value).ToList();
        if (locked.Count == 0) return;

        // A window must be unclosed and unexpired in UTC, and granted either to everyone or to
        // this user. With no RequestUserId the SQL equality is never true, so only windows granted
        // to everyone count.
        var windows = (await cn.QueryAsync<(DateTime FromDate, DateTime ToDate)>(@"
SELECT `FromDate`, `ToDate` FROM `TblBooksUnlock`
WHERE `ClosedAt` IS NULL AND `ExpiresAt` > UTC_TIMESTAMP() AND (`UserId` IS NULL OR `UserId` = @UserId);",
            new { UserId = RequestUserId }, transaction)).ToList();

        // A date passes when any window covers it, with inclusive bounds, and sorting makes the
        // message name the earliest blocked date. E.g. books closed to day C, entries at C-3 and
        // C+1, and a window C-5..C-4: C+1 is after the closing date, but C-3 is uncovered, so it
        // throws.
        var blocked = locked
            .Where(d => !windows.Any(w => d >= w.FromDate.Date && d <= w.ToDate.Date))
            .OrderBy(d => d)
            .ToList();
        if (blocked.Count == 0) return;

        throw new InvalidOperationException(
            $"Books are closed up to {closedUpTo.Value:dd MMM yyyy}. Entries dated {blocked[0]:dd MMM yyyy} can't be {action}. " +
            "Use a date after the closing date, or ask an administrator to open a temporary unlock.");
    }

    public static Task EnsureOpenAsync(IDbConnection cn, IDbTransaction? transaction, DateTime date, string action = "posted")
        => EnsureOpenAsync(cn, transaction, new[] { date }, action);

    // Journal-backed documents carry refType/refTrId rather than headers.
    public static async Task EnsureJournalOpenAsync(IDbConnection cn, IDbTransaction? transaction, string refType, int refTrId, string action = "changed")
    {
        // Skips the journal query when no closing date is set. A document with no journal rows
        // yields no dates and passes.
        if (await GetClosedUpToAsync(cn, transaction) == null) return;
        var dates = await cn.QueryAsync<DateTime>(
            "SELECT DISTINCT DATE(`TranDate`) FROM `TblJournalEntry` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;",
            new { RefType = refType, RefTrId = refTrId }, transaction);
        await EnsureOpenAsync(cn, transaction, dates, action);
    }

    // Stock-only documents carry refType/refTrId without a journal.
    public static async Task EnsureStockOpenAsync(IDbConnection cn, IDbTransaction? transaction, string refType, int refTrId, string action = "changed")
    {
        if (await GetClosedUpToAsync(cn, transaction) == null) return;
        var dates = await cn.QueryAsync<DateTime>(
            "SELECT DISTINCT DATE(`TranDate`) FROM `TblStockLedger` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;",
            new { RefType = refType, RefTrId = refTrId }, transaction);
        await EnsureOpenAsync(cn, transaction, dates, action);
    }

    // Path-agnostic guard for destructive header operations (cancel/reverse).
    public static async Task EnsureDocumentOpenAsync(IDbConnection cn, IDbTransaction? transaction, string refType, int refTrId, string action = "cancelled")
    {
        // Journal dates are checked first, so a document blocked by its journal throws before its
        // stock rows are read.
        await EnsureJournalOpenAsync(cn, transaction, refType, refTrId, action);
        await EnsureStockOpenAsync(cn, transaction, refType, refTrId, action);
    }

    public static async Task<DateTime?> GetClosedUpToAsync(IDbConnection cn, IDbTransaction? transaction = null)
    {
        try
        {
            // A null value, a missing row or any MySqlException all count as books open.
            return await cn.ExecuteScalarAsync<DateTime?>(
                "SELECT `BooksClosedUpTo` FROM `TblPreference` WHERE `Id` = 1;", null, transaction);
        }
        catch (MySqlException)
        {
            return null;
        }
    }
}
