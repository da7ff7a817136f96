/*
 * Stores memorized transaction definitions, their run history and a single reminder-settings row
 * in MySQL, using Dapper through the inherited MasterBase helpers. Each method assigns the
 * inherited SqlQuery and then runs it, except RecordRunAsync, which opens its own connection and
 * transaction. SaveAsync merges the input with the stored row, validates and normalizes it in
 * place, then recomputes NextDueDate from the latest recorded run through MemorizedSchedule.
 * CheckOccurrenceAsync gives an early message before an editor opens, and RecordRunAsync repeats
 * the due-date check under a row lock, inserts the run and advances the schedule. For reminders,
 * LatestReminderSlotUtc finds the slot, ClaimReminderAsync reserves it by compare-and-set on
 * LastSentAt, and SetReminderResultAsync records the outcome.
 */
using System.Data;
using System.Net.Mail;
using Dapper;
using FiscalApp.Models.TransModels;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.MasterRep;

namespace FiscalApp.Lib.Repositories.TransactionRep;

public class MemorizedTransactionRepository : MasterBase, IMemorizedTransactionRepository
{
    /// <summary>
    /// SaveReminderSettingAsync checks this cap after it has split, trimmed and de-duplicated the
    /// recipient list.
    /// </summary>
    public const int MaxRecipients = 20;
    /// <summary>
    /// PayloadJson is not selected here, so list rows carry no payload. The left joins keep rows
    /// whose branch, party or creator row is missing, and those name columns then come back null.
    /// </summary>
    private const string ListSelect = @"
SELECT m.`Id`, m.`Name`, m.`DocType`, m.`BranchId`, m.`PartyId`, m.`DisplayAmount`, m.`Notes`, m.`IsScheduled`, m.`Frequency`,
       m.`IntervalCount`, m.`DayOfWeek`, m.`DayOfMonth`, m.`StartDate`, m.`EndDate`, m.`MaxOccurrences`, m.`OccurrencesDone`,
       m.`NextDueDate`, m.`RemindDaysBefore`, m.`IsActive`, m.`LastUsedAt`, m.`UserIdAdd`, m.`UserIdModify`, m.`CreatedAt`, m.`UpdatedAt`,
       b.`Name` AS BranchName, c.`ClientName` AS PartyName, u.`Name` AS CreatedByName
FROM `TblMemorizedTransaction` m
LEFT JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblClient` c ON c.`Id` = m.`PartyId`
LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`";
    /// <summary>
    /// Rows with a null BranchId pass for every caller; for example, BranchIds {2, 3} returns rows
    /// of branches 2 and 3 plus all rows without a branch.
    /// </summary>
    private const string BranchFilter = "(m.`BranchId` IS NULL OR m.`BranchId` IN @BranchIds)";

    public MemorizedTransactionRepository(ITenantContext tenantContext) : base(tenantContext) { }

    // ---------------------------------------------------------------- reads
    public async Task<List<MemorizedTransaction>> GetListAsync(List<int> branchIds, bool includeInactive)
    {
        // Unless includeInactive is set, only active rows are returned, and the results are
        // ordered by name.
        SqlQuery = ListSelect + " WHERE " + BranchFilter + (includeInactive ? "" : " AND m.`IsActive` = 1") + " ORDER BY m.`Name`;";
        return (await GetDataListAsync<MemorizedTransaction>(SqlQuery, new { BranchIds = branchIds })).ToList();
    }

    public async Task<MemorizedTransaction?> GetByIdAsync(int id)
    {
        // Unlike ListSelect, m.* includes PayloadJson; SaveAsync relies on this to keep the stored
        // payload, and CheckOccurrenceAsync reads NextDueDate and IsActive from it.
        SqlQuery = @"
SELECT m.*, b.`Name` AS BranchName, c.`ClientName` AS PartyName, u.`Name` AS CreatedByName
FROM `TblMemorizedTransaction` m
LEFT JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblClient` c ON c.`Id` = m.`PartyId`
LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`
WHERE m.`Id` = @Id;";
        return await GetDataSingleAsync<MemorizedTransaction>(SqlQuery, new { Id = id });
    }

    public async Task<List<MemorizedTransaction>> GetDueAsync(DateTime asOf, List<int>? branchIds)
    {
        // A row becomes due once NextDueDate minus RemindDaysBefore reaches asOf; with a due day
        // of the 10th and 3 reminder days, it appears from the 7th. A null branchIds leaves out
        // the branch filter entirely, so rows of all branches are returned.
        SqlQuery = ListSelect + @"
WHERE m.`IsActive` = 1 AND m.`IsScheduled` = 1 AND m.`NextDueDate` IS NOT NULL
  AND DATE_SUB(m.`NextDueDate`, INTERVAL m.`RemindDaysBefore` DAY) <= @AsOf
  " + (branchIds == null ? "" : "AND " + BranchFilter) + @"
ORDER BY m.`NextDueDate`, m.`Name`;";
        // asOf.Date drops the time of day so that the comparison is by whole days; an empty list
        // stands in for a null branchIds, since the filter is absent from the SQL in that case.
        var list = (await GetDataListAsync<MemorizedTransaction>(SqlQuery, new { AsOf = asOf.Date, BranchIds = branchIds ?? new List<int>() })).ToList();
        // OverdueCount is filled in memory for each row by MemorizedSchedule.CountDue after the
        // query returns.
        foreach (var m in list) m.OverdueCount = MemorizedSchedule.CountDue(m, asOf, 99);
        return list;
    }

    public async Task<int> CountDueAsync(DateTime asOf, List<int> branchIds)
    {
        // The due condition is the same as in GetDueAsync, but the branch filter is always applied
        // here, and the result counts definitions, not overdue occurrences.
        SqlQuery = @"
SELECT COUNT(*) FROM `TblMemorizedTransaction` m
WHERE m.`IsActive` = 1 AND m.`IsScheduled` = 1 AND m.`NextDueDate` IS NOT NULL
  AND DATE_SUB(m.`NextDueDate`, INTERVAL m.`RemindDaysBefore` DAY) <= @AsOf AND " + BranchFilter + ";";
        return await ExecuteScalarAsync<int>(SqlQuery, new { AsOf = asOf.Date, BranchIds = branchIds });
    }

    // ------------------------------------------------------------- writes
    /// <summary>
    /// Save never rewrites DocType / OccurrencesDone, and keeps the stored payload when none is
    /// given, so a renamed row saved from a stale grid cannot clobber a definition that has run since.
    /// </summary>
    public async Task<int> SaveAsync(MemorizedTransaction m, int userId)
    {
        var existing = m.Id > 0 ? await GetByIdAsync(m.Id) : null;
        // A positive Id that no longer exists is an error, not a silent insert.
        if (m.Id > 0 && existing == null) throw new InvalidOperationException("The memorized transaction was not found.");
        if (existing != null)
        {
            m.DocType = existing.DocType;
            m.OccurrencesDone = existing.OccurrencesDone;
            if (string.IsNullOrWhiteSpace(m.PayloadJson)) m.PayloadJson = existing.PayloadJson;
        }
        // Validation runs after the merge, so a payload kept from the stored row counts as
        // present; it also rewrites fields in place, which the schedule calculation and the SQL
        // parameters below depend on.
        Validate(m);

        DateTime? latest = null;
        if (m.Id > 0)
        {
            SqlQuery = @"SELECT MAX(`DueDate`) FROM `TblMemorizedTransactionRun` WHERE `MemorizedTransactionId` = @Id;";
            // The result is null for a definition that has never run.
            latest = await ExecuteScalarAsync<DateTime?>(SqlQuery, new { Id = m.Id });
        }
        // The search starts at StartDate when there are no runs, otherwise on the day after the
        // latest run; if the last run was on the 15th, the first candidate is the 16th. StartDate
        // is non-null here because Validate throws for a scheduled row without one.
        m.NextDueDate = m.IsScheduled ? MemorizedSchedule.FirstOnOrAfter(m, latest == null ? m.StartDate!.Value : latest.Value.AddDays(1)) : null;

        if (m.Id > 0)
        {
            m.UserIdModify = userId;
            // DocType, OccurrencesDone and UserIdAdd are left out, so the creator and the run
            // count stay as stored.
            SqlQuery = @"
UPDATE `TblMemorizedTransaction` SET
    `Name` = @Name, `BranchId` = @BranchId, `PartyId` = @PartyId, `DisplayAmount` = @DisplayAmount, `PayloadJson` = @PayloadJson,
    `Notes` = @Notes, `IsScheduled` = @IsScheduled, `Frequency` = @Frequency, `IntervalCount` = @IntervalCount,
    `DayOfWeek` = @DayOfWeek, `DayOfMonth` = @DayOfMonth, `StartDate` = @StartDate, `EndDate` = @EndDate,
    `MaxOccurrences` = @MaxOccurrences, `NextDueDate` = @NextDueDate, `RemindDaysBefore` = @RemindDaysBefore,
    `IsActive` = @IsActive, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, Params(m));
            return m.Id;
        }

        m.UserIdAdd = userId;
        // LAST_INSERT_ID runs in the same batch on the same connection, so it returns the new
        // row's Id.
        SqlQuery = @"
INSERT INTO `TblMemorizedTransaction`
(`Name`, `DocType`, `BranchId`, `PartyId`, `DisplayAmount`, `PayloadJson`, `Notes`, `IsScheduled`, `Frequency`, `IntervalCount`,
 `DayOfWeek`, `DayOfMonth`, `StartDate`, `EndDate`, `MaxOccurrences`, `NextDueDate`, `RemindDaysBefore`, `IsActive`, `UserIdAdd`)
VALUES (@Name, @DocType, @BranchId, @PartyId, @DisplayAmount, @PayloadJson, @Notes, @IsScheduled, @Frequency, @IntervalCount,
 @DayOfWeek, @DayOfMonth, @StartDate, @EndDate, @MaxOccurrences, @NextDueDate, @RemindDaysBefore, @IsActive, @UserIdAdd);
SELECT LAST_INSERT_ID();";
        return await ExecuteScalarAsync<int>(SqlQuery, Params(m));
    }

    /// <summary>
    /// Enums are sent as ints (a null Frequency stays null), and dates are cut to .Date so that no
    /// time part reaches the date columns.
    /// </summary>
    private static object Params(MemorizedTransaction m) => new
    {
        m.Id,
        Name = m.Name,
        DocType = (int)m.DocType,
        m.BranchId,
        m.PartyId,
        m.DisplayAmount,
        PayloadJson = m.PayloadJson,
        m.Notes,
        m.IsScheduled,
        Frequency = m.Frequency == null ? (int?)null : (int)m.Frequency,
        m.IntervalCount,
        m.DayOfWeek,
        m.DayOfMonth,
        StartDate = m.StartDate?.Date,
        EndDate = m.EndDate?.Date,
        m.MaxOccurrences,
        NextDueDate = m.NextDueDate?.Date,
        m.RemindDaysBefore,
        m.IsActive,
        m.UserIdAdd,
        m.UserIdModify,
    };

    /// <summary>Rejects an obviously wrong definition rather than storing one that can never run.</summary>
    private static void Validate(MemorizedTransaction m)
    {
        // Validate changes the object it checks: it trims text, turns blank notes into null, and
        // clears or defaults the schedule fields.
        m.Name = (m.Name ?? "").Trim();
        if (m.Name.Length == 0) throw new InvalidOperationException("Enter a name for the memorized transaction.");
        if (m.Name.Length > 100) throw new InvalidOperationException("The name cannot be longer than 100 characters.");
        if (!Enum.IsDefined(typeof(MemorizedDocType), m.DocType)) throw new InvalidOperationException("Unknown document type.");
        if (string.IsNullOrWhiteSpace(m.PayloadJson)) throw new InvalidOperationException("There is nothing to memorize.");
        m.Notes = string.IsNullOrWhiteSpace(m.Notes) ? null : m.Notes.Trim();
        if (m.Notes?.Length > 500) throw new InvalidOperationException("Notes cannot be longer than 500 characters.");
        // A zero or negative branch or party id becomes null; a null branch makes the row visible
        // to every branch through BranchFilter.
        if (m.BranchId is <= 0) m.BranchId = null;
        if (m.PartyId is <= 0) m.PartyId = null;

        // For an unscheduled row, every schedule field is reset, so schedule values that no longer
        // apply are not stored.
        if (!m.IsScheduled)
        {
            m.Frequency = null;
            m.IntervalCount = 1;
            m.DayOfWeek = null;
            m.DayOfMonth = null;
            m.StartDate = null;
            m.EndDate = null;
            m.MaxOccurrences = null;
            m.RemindDaysBefore = 0;
            return;
        }
        if (m.Frequency == null || !Enum.IsDefined(typeof(MemorizedFrequency), m.Frequency.Value)) throw new InvalidOperationException("Choose how often it repeats.");
        if (m.IntervalCount is < 1 or > 99) throw new InvalidOperationException($"'Every' must be between 1 and {99}.");
        if (m.StartDate == null) throw new InvalidOperationException("Enter the first date.");
        var first = m.StartDate.Value.Date;
        if (m.EndDate != null && m.EndDate.Value.Date < first) throw new InvalidOperationException("The end date must be on or after the first date.");
        // A null MaxOccurrences does not match this pattern and passes.
        if (m.MaxOccurrences is < 1 or > 9999) throw new InvalidOperationException("The number of times must be between 1 and 9999.");
        if (m.RemindDaysBefore is < 0 or > 60) throw new InvalidOperationException("Remind between 0 and 60 days before.");
        // Weekly rows default DayOfWeek to the weekday of the first date, clamped to 0..6; other
        // frequencies clear it.
        m.DayOfWeek = m.Frequency == MemorizedFrequency.Weekly ? Math.Clamp((int?)m.DayOfWeek ?? (int)first.DayOfWeek, 0, 6) : null;
        // Monthly, semi-annual and annual rows default DayOfMonth to the first date's day, clamped
        // to 1..31, so a value of 40 is stored as 31; other frequencies clear it.
        m.DayOfMonth = m.Frequency is MemorizedFrequency.Monthly or MemorizedFrequency.SemiAnnually or MemorizedFrequency.Annually
            ? Math.Clamp(m.DayOfMonth ?? first.Day, 1, 31) : null;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblMemorizedTransaction` WHERE `Id` = @Id;";
        // Returns false when no row had that Id.
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    public async Task<List<MemorizedTransactionRun>> GetRunsAsync(int id)
    {
        // RefVchNo is looked up by a correlated subquery chosen by RefType, and any other RefType
        // gives null. Only the newest 200 runs are returned.
        SqlQuery = @"
SELECT r.*, u.`Name` AS UserName,
       CASE r.`RefType`
           WHEN 'Invoice' THEN (SELECT i.`FullVchNo` FROM `TblInvoiceMaster` i WHERE i.`Id` = r.`RefTrId`)
           WHEN 'Bill' THEN (SELECT bm.`FullVchNo` FROM `TblBillMaster` bm WHERE bm.`Id` = r.`RefTrId`)
           WHEN 'JournalVoucher' THEN (SELECT j.`FullVchNo` FROM `TblJournalVoucherMaster` j WHERE j.`Id` = r.`RefTrId`)
           WHEN 'Expense' THEN (SELECT e.`FullVchNo` FROM `TblExpense` e WHERE e.`Id` = r.`RefTrId`)
       END AS RefVchNo
FROM `TblMemorizedTransactionRun` r
LEFT JOIN `TblAppUser` u ON u.`Id` = r.`UserId`
WHERE r.`MemorizedTransactionId` = @Id
ORDER BY r.`CreatedAt` DESC, r.`Id` DESC
LIMIT 200;";
        return (await GetDataListAsync<MemorizedTransactionRun>(SqlQuery, new { Id = id })).ToList();
    }

    // --------------------------------------------------- the open-as-a-copy gate
    /// <summary>Checks a schedule may still be recorded as posted before the UI opens its editor.</summary>
    public async Task<string?> CheckOccurrenceAsync(int id, MemorizedDocType docType, DateTime? dueDate)
    {
        // Returns null when the editor may open, otherwise a message for the user.
        var m = await GetByIdAsync(id);
        if (m == null) return "The memorized transaction was not found.";
        if (m.DocType != docType) return $"The memorized transaction is a {m.DocTypeName}, not a {MemorizedTransaction.DocTypeDisplay(docType)}.";
        // With no due date the editor opens a plain copy, so only existence and type are checked.
        if (dueDate == null) return null;
        if (!m.IsActive) return "The memorized transaction is inactive.";
        // Only a due date equal to the current NextDueDate, compared by day, is accepted; an
        // occurrence that has been posted or skipped has already moved NextDueDate on.
        if (m.NextDueDate == null || m.NextDueDate.Value.Date != dueDate.Value.Date)
            return $"The occurrence of {dueDate:dd/MM/yyyy} is no longer due (already posted or skipped). Open it again from the reminders.";
        return null;
    }

    public async Task RecordRunAsync(int id, DateTime? dueDate, MemorizedRunStatus status, string? refType, int? refTrId, string? note, int userId)
    {
        // A skip must name an occurrence; a post without a due date records a run but leaves the
        // schedule where it is.
        if (dueDate == null && status == MemorizedRunStatus.Skipped) throw new InvalidOperationException("Choose the occurrence to skip.");
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // Notes over 500 characters are truncated here instead of rejected, unlike in Validate.
        if (note?.Length > 500) note = note[..500];

        using var cn = DapperConnection();
        // The connection is opened only if it is closed, so the transaction can start.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The row is locked, so a reminder card left open in two browsers cannot record the
            // same occurrence twice (which would split the posted and skipped counts).
            var m = await cn.QuerySingleOrDefaultAsync<MemorizedTransaction>(
                @"SELECT * FROM `TblMemorizedTransaction` WHERE `Id` = @Id FOR UPDATE;", new { Id = id }, transaction)
                ?? throw new InvalidOperationException("The memorized transaction was not found.");

            // These start as the stored values, so a run without a due date writes them back
            // unchanged.
            var nextDue = m.NextDueDate;
            var done = m.OccurrencesDone;
            if (dueDate != null)
            {
                if (m.NextDueDate == null || m.NextDueDate.Value.Date != dueDate.Value.Date)
                    throw new InvalidOperationException($"The occurrence of {dueDate:dd/MM/yyyy} is no longer due (already posted or skipped).");
                // The schedule advances past the occurrence just recorded, and the count of
                // occurrences done goes up by one, whether the status is posted or skipped.
                nextDue = MemorizedSchedule.NextAfter(m, dueDate.Value);
                done++;
            }

            await cn.ExecuteAsync(@"
INSERT INTO `TblMemorizedTransactionRun` (`MemorizedTransactionId`, `DueDate`, `Status`, `RefType`, `RefTrId`, `Note`, `UserId`)
VALUES (@Id, @DueDate, @Status, @RefType, @RefTrId, @Note, @UserId);",
                new { Id = id, DueDate = dueDate?.Date, Status = (int)status, RefType = refType, RefTrId = refTrId, Note = note, UserId = userId }, transaction);

            // LastUsedAt changes only for a posted run and keeps its value for a skipped one.
            await cn.ExecuteAsync(@"
UPDATE `TblMemorizedTransaction` SET
    `NextDueDate` = @NextDue, `OccurrencesDone` = @Done,
    `LastUsedAt` = CASE WHEN @Posted THEN UTC_TIMESTAMP() ELSE `LastUsedAt` END
WHERE `Id` = @Id;",
                new { Id = id, NextDue = nextDue?.Date, Done = done, Posted = status == MemorizedRunStatus.Posted }, transaction);
            transaction.Commit();
        }
        catch
        {
            // The rollback undoes the run insert and releases the row lock before the exception is
            // rethrown.
            transaction.Rollback();
            throw;
        }
    }

    // ------------------------------------------------------------- reminders
    public async Task<MemorizedReminderSetting> GetReminderSettingAsync()
    {
        SqlQuery = "SELECT * FROM `TblMemorizedReminderSetting` WHERE `Id` = 1;";
        // If row 1 does not exist yet, a default settings object is returned instead of null.
        return await GetDataSingleAsync<MemorizedReminderSetting>(SqlQuery, null) ?? new MemorizedReminderSetting();
    }

    public async Task SaveReminderSettingAsync(MemorizedReminderSetting s, int userId)
    {
        if (s.SendHour is < 0 or > 23) throw new InvalidOperationException("The send hour must be between 0 and 23.");
        // The range is plus or minus 840 minutes, or 14 hours.
        if (s.UtcOffsetMinutes is < -840 or > 840) throw new InvalidOperationException("Unknown time zone.");
        // Splits on comma, semicolon and newline, drops empty entries and de-duplicates without
        // regard to case, so two entries that differ only in case become one.
        var recipients = (s.Recipients ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (s.EmailEnabled && recipients.Count == 0) throw new InvalidOperationException("Enter at least one recipient email.");
        if (recipients.Count > MaxRecipients) throw new InvalidOperationException($"Send to {MaxRecipients} recipients or fewer.");
        foreach (var email in recipients)
            if (!MailAddress.TryCreate(email, out _)) throw new InvalidOperationException($"'{email}' is not a valid email address.");
        // The joined string is checked against 1000 characters after de-duplication.
        s.Recipients = recipients.Count == 0 ? null : string.Join(",", recipients);
        if (s.Recipients?.Length > 1000) throw new InvalidOperationException("The recipient list is too long.");

        // This upsert keeps a single row with Id 1 and does not touch LastSentAt or LastError.
        SqlQuery = @"
INSERT INTO `TblMemorizedReminderSetting` (`Id`, `EmailEnabled`, `Recipients`, `SendHour`, `UtcOffsetMinutes`, `UserIdModify`)
VALUES (1, @EmailEnabled, @Recipients, @SendHour, @UtcOffsetMinutes, @UserId)
ON DUPLICATE KEY UPDATE `EmailEnabled` = VALUES(`EmailEnabled`), `Recipients` = VALUES(`Recipients`), `SendHour` = VALUES(`SendHour`),
    `UtcOffsetMinutes` = VALUES(`UtcOffsetMinutes`), `UserIdModify` = VALUES(`UserIdModify`);";
        await ExecuteAsync(SqlQuery, new { s.EmailEnabled, s.Recipients, s.SendHour, s.UtcOffsetMinutes, UserId = userId });
    }

    /// <summary>
    /// The most recent local-clock instant the digest is meant to have gone out for. It is
    /// the send hour recomputed on the shop's calendar, which is what makes "send at 8 am"
    /// mean 8 am in the shop's town rather than 8 am UTC.
    /// </summary>
    public static DateTime LatestReminderSlotUtc(MemorizedReminderSetting s, DateTime utcNow)
    {
        var offset = TimeSpan.FromMinutes(s.UtcOffsetMinutes);
        var local = utcNow + offset;
        var slot = local.Date.AddHours(s.SendHour);
        // With an offset of +330 minutes, send hour 8 and utcNow at 01:00, local time is 06:30;
        // today's 08:00 is still ahead, so yesterday 08:00 local is used, which is 02:30 UTC on
        // the previous day.
        if (slot > local) slot = slot.AddDays(-1);
        return slot - offset;
    }

    /// <summary>
    /// Optimistic claim on the slot: the row is only written when <c>LastSentAt</c> is still
    /// what the caller read, so two dashboards polling at once cannot both mail the digest.
    /// </summary>
    public async Task<bool> ClaimReminderAsync(DateTime? previousLastSentAt, DateTime utcNow)
    {
        // <=> is MySQL's null-safe equality, so a first claim, when both values are null, still
        // matches; exactly one changed row means this caller won the claim.
        SqlQuery = "UPDATE `TblMemorizedReminderSetting` SET `LastSentAt` = @Now WHERE `Id` = 1 AND `LastSentAt` <=> @Previous;";
        return await ExecuteAsync(SqlQuery, new { Previous = previousLastSentAt, Now = utcNow }) == 1;
    }

    public async Task SetReminderResultAsync(DateTime? lastSentAt, string? error)
    {
        SqlQuery = "UPDATE `TblMemorizedReminderSetting` SET `LastSentAt` = @LastSentAt, `LastError` = @Error WHERE `Id` = 1;";
        // Writes whatever lastSentAt the caller passes, including null, and cuts the error text to
        // 1000 characters.
        await ExecuteAsync(SqlQuery, new { LastSentAt = lastSentAt, Error = error?.Length > 1000 ? error[..1000] : error });
    }
}
