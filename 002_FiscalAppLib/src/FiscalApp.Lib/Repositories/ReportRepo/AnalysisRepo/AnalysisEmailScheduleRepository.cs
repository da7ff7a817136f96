/*
 * Stores, validates and schedules sales-analysis email settings in TblAnalysisEmailSchedule, using
 * the MasterBase query helpers and its shared SqlQuery field, which each method sets before
 * running. SaveAsync runs every schedule through Validate, which normalises it in place, then
 * updates it when Id is positive and inserts it otherwise. GetDueAsync keeps the active rows whose
 * latest slot from LatestSlotUtc is newer than both CreatedAt and LastSentAt. ClaimAsync sets
 * LastSentAt only if it still equals the value the caller read, and SetResultAsync and
 * SetManualResultAsync record the outcome.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;

/// <summary>User-configured automatic emails of the sales analysis (methods from IAnalysisEmailScheduleRepository). Pure data — no messaging code here.</summary>
public class AnalysisEmailScheduleRepository(ITenantContext tenantContext)
    : MasterBase(tenantContext), IAnalysisEmailScheduleRepository
{
    /// <summary>
    /// Counted after recipients are split and duplicates are removed case-insensitively.
    /// </summary>
    public const int MaxRecipients = 20;

    /// <summary>
    /// The LEFT JOIN keeps schedules whose creating user row is missing; CreatedByName is then
    /// null.
    /// </summary>
    private const string Select = """

        SELECT s.*, u.`Name` AS CreatedByName
        FROM `TblAnalysisEmailSchedule` s
        LEFT JOIN `TblAppUser` u ON u.`Id` = s.`UserIdAdd`
        """;

    public async Task<List<AnalysisEmailSchedule>> GetAllAsync()
    {
        SqlQuery = Select + " ORDER BY s.`Name`;";
        return (await GetDataListAsync<AnalysisEmailSchedule>(SqlQuery)).ToList();
    }

    public async Task<AnalysisEmailSchedule?> GetByIdAsync(int id)
    {
        SqlQuery = Select + " WHERE s.`Id` = @Id;";
        return await GetDataSingleAsync<AnalysisEmailSchedule>(SqlQuery, new { Id = id });
    }

    public async Task<int> SaveAsync(AnalysisEmailSchedule s, int userId)
    {
        // Validate changes s in place by trimming, normalising and clearing fields, so the stored
        // values can differ from the caller's input; it throws InvalidOperationException with a
        // user-facing message.
        Validate(s);
        if (s.Id > 0)
        {
            SqlQuery = """

                UPDATE `TblAnalysisEmailSchedule` SET
                    `Name` = @Name, `IsActive` = @IsActive, `Frequency` = @Frequency, `SendHour` = @SendHour, `SendDayOfWeek` = @SendDayOfWeek,
                    `SendDayOfMonth` = @SendDayOfMonth, `UtcOffsetMinutes` = @UtcOffsetMinutes, `Recipients` = @Recipients,
                    `BranchIds` = @BranchIds, `IncludeTax` = @IncludeTax
                WHERE `Id` = @Id;
                """;
            // UserIdAdd is not in the UPDATE, so the original creator is kept.
            await ExecuteAsync(SqlQuery, Params(s));
            return s.Id;
        }
        SqlQuery = """

            INSERT INTO `TblAnalysisEmailSchedule`
            (`Name`, `IsActive`, `Frequency`, `SendHour`, `SendDayOfWeek`, `SendDayOfMonth`, `UtcOffsetMinutes`, `Recipients`, `BranchIds`, `IncludeTax`, `UserIdAdd`)
            VALUES (@Name, @IsActive, @Frequency, @SendHour, @SendDayOfWeek, @SendDayOfMonth, @UtcOffsetMinutes, @Recipients, @BranchIds, @IncludeTax, @UserIdAdd);
            SELECT LAST_INSERT_ID();
            """;
        // Set before Params reads it, and only on insert.
        s.UserIdAdd = userId;
        // LAST_INSERT_ID runs in the same batch, so it returns the id of the row just inserted.
        return await ExecuteScalarAsync<int>(SqlQuery, Params(s));
    }

    /// <summary>
    /// Frequency is cast to int, so the enum is stored as its number.
    /// </summary>
    private static object Params(AnalysisEmailSchedule s) => new
    {
        s.Id,
        s.Name,
        s.IsActive,
        Frequency = (int)s.Frequency,
        s.SendHour,
        s.SendDayOfWeek,
        s.SendDayOfMonth,
        s.UtcOffsetMinutes,
        s.Recipients,
        s.BranchIds,
        s.IncludeTax,
        s.UserIdAdd
    };

    private static void Validate(AnalysisEmailSchedule s)
    {
        s.Name = (s.Name ?? "").Trim();
        if (s.Name.Length == 0)
        {
            throw new InvalidOperationException("Enter a name for the schedule.");
        }
        if (s.Name.Length > 100)
        {
            throw new InvalidOperationException("The name cannot be longer than 100 characters.");
        }
        if (!Enum.IsDefined(s.Frequency))
        {
            throw new InvalidOperationException("Choose how often to send.");
        }
        if (s.SendHour is < 0 or > 23)
        {
            throw new InvalidOperationException("The send hour must be between 0 and 23.");
        }
        // 840 minutes is 14 hours either side of UTC.
        if (s.UtcOffsetMinutes is < -840 or > 840)
        {
            throw new InvalidOperationException("Unknown time zone.");
        }
        // Don't keep stale period values around.
        s.SendDayOfWeek = s.Frequency == AnalysisEmailFrequency.Weekly ? Math.Clamp(s.SendDayOfWeek ?? 1, 0, 6) : null;
        // Values for the unused period become null. Weekly uses 0–6 to match DayOfWeek, where 0 is
        // Sunday, and defaults to Monday. Monthly is capped at 28 so the day exists in every
        // month; for example, 31 becomes 28.
        s.SendDayOfMonth = s.Frequency == AnalysisEmailFrequency.Monthly ? Math.Clamp(s.SendDayOfMonth ?? 1, 1, 28) : null;

        var recipients = (s.Recipients ?? "")
            .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!recipients.Any())
        {
            throw new InvalidOperationException("Enter at least one recipient email.");
        }
        if (recipients.Count > MaxRecipients)
        {
            throw new InvalidOperationException($"Send to {MaxRecipients} recipients or fewer.");
        }
        foreach (var address in recipients)
        {
            if (!System.Net.Mail.MailAddress.TryCreate(address, out _))
            {
                throw new InvalidOperationException($"'{address}' is not a valid email address.");
            }
        }
        s.Recipients = string.Join(",", recipients);
        // Measured after joining with commas, so separators count toward the limit.
        if (s.Recipients.Length > 1000)
        {
            throw new InvalidOperationException("The recipient list is too long.");
        }

        // Entries that are not numbers or are not positive are silently dropped. For example, "3,
        // x, 3, -1, 5" becomes "3,5", and an empty result is stored as null.
        var branchIds = (s.BranchIds ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        s.BranchIds = branchIds.Any() ? string.Join(",", branchIds) : null;
        if (s.BranchIds?.Length > 500)
        {
            throw new InvalidOperationException("Too many branches selected.");
        }
    }

    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblAnalysisEmailSchedule` WHERE `Id` = @Id;";
        // True only if a row was actually removed.
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    public async Task<List<AnalysisEmailSchedule>> GetDueAsync(DateTime utcNow)
    {
        SqlQuery = "SELECT * FROM `TblAnalysisEmailSchedule` WHERE `IsActive` = 1;";
        // Read as ScheduleRow so the CreatedAt column from SELECT * is available for the check
        // below.
        var all = (await GetDataListAsync<ScheduleRow>(SqlQuery)).ToList();
        return all.Where(s =>
        {
            var slot = LatestSlotUtc(s, utcNow);
            // Requiring the slot to be after CreatedAt stops a new schedule from firing for a slot
            // that passed before it existed. Comparing with LastSentAt means each slot is due only
            // until it is claimed.
            return slot is not null && slot > s.CreatedAt
                && (s.LastSentAt is null || slot > s.LastSentAt)
                ;
        }).Cast<AnalysisEmailSchedule>().ToList();
    }

    /// <summary>The most recent send time (UTC) that is at or before "now" for this schedule's period.</summary>
    public static DateTime? LatestSlotUtc(AnalysisEmailSchedule s, DateTime utcNow)
    {
        // Shifts now to the schedule's local wall clock, finds the slot there, then subtracts the
        // offset. For example, Daily at hour 8 with offset +120 and utcNow 05:30 gives local
        // 07:30; 08:00 today is still ahead, so the slot is yesterday 08:00 local, which is 06:00
        // UTC.
        var offset = TimeSpan.FromMinutes(s.UtcOffsetMinutes);
        var localNow = utcNow + offset;
        var today = localNow.Date;

        DateTime slotLocal;
        switch (s.Frequency)
        {
            case AnalysisEmailFrequency.Daily:
                slotLocal = today.AddHours(s.SendHour);
                if (slotLocal > localNow)
                {
                    slotLocal = slotLocal.AddDays(-1);
                }
                break;
            case AnalysisEmailFrequency.Weekly:
            {
                // Counts the days back to the chosen weekday. For example, today Wednesday (3) and
                // send day 1 gives 2 days back to Monday.
                var daysSince = ((int)today.DayOfWeek - (s.SendDayOfWeek ?? 1) + 7) % 7;
                slotLocal = today.AddDays(-daysSince).AddHours(s.SendHour);
                if (slotLocal > localNow)
                {
                    slotLocal = slotLocal.AddDays(-7);
                }
                break;
            }
            case AnalysisEmailFrequency.Monthly:
            {
                var day = Math.Clamp(s.SendDayOfMonth ?? 1, 1, 28);
                // Safe because day is at most 28; if that time is still ahead, the previous
                // month's slot is used.
                slotLocal = new DateTime(today.Year, today.Month, day).AddHours(s.SendHour);
                if (slotLocal > localNow)
                {
                    slotLocal = slotLocal.AddMonths(-1);
                }
                break;
            }
            default:
                // An undefined Frequency has no slot, so GetDueAsync skips the row.
                return null;
        }
        return slotLocal - offset;
    }

    /// <summary>
    /// Marks the schedule as taken for the round it started at "now". Optimistic check on
    /// LastSentAt makes sure only one server claims a round in a multi-instance deployment.
    /// </summary>
    public async Task<bool> ClaimAsync(int id, DateTime? previousLastSentAt, DateTime utcNow)
    {
        // The MySQL <=> operator is null-safe equality, so a null previous value matches a row
        // that has never been sent.
        SqlQuery = """

            UPDATE `TblAnalysisEmailSchedule` SET `LastSentAt` = @Now
            WHERE `Id` = @Id AND `LastSentAt` <=> @Previous;
            """;
        // Only the caller whose update changed exactly one row gets true; others see zero rows
        // because LastSentAt has already moved.
        return await ExecuteAsync(SqlQuery, new { Id = id, Previous = previousLastSentAt, Now = utcNow }) == 1;
    }

    public async Task SetResultAsync(int id, DateTime? lastSentAt, string? error)
    {
        SqlQuery = "UPDATE `TblAnalysisEmailSchedule` SET `LastSentAt` = @LastSentAt, `LastError` = @Error WHERE `Id` = @Id;";
        // The error is cut to 1000 characters, and a null error clears LastError.
        await ExecuteAsync(SqlQuery, new { Id = id, LastSentAt = lastSentAt, Error = error?.Length > 1000 ? error[..1000] : error });
    }

    public async Task SetManualResultAsync(int id, string? error)
    {
        // LastSentAt is left as it is, so this does not change which slot GetDueAsync treats as
        // already sent.
        SqlQuery = "UPDATE `TblAnalysisEmailSchedule` SET `LastError` = @Error WHERE `Id` = @Id;";
        await ExecuteAsync(SqlQuery, new { Id = id, Error = error?.Length > 1000 ? error[..1000] : error });
    }

    private class ScheduleRow : AnalysisEmailSchedule
    {
        /// <summary>
        /// Gives GetDueAsync a creation time to compare slots against.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
