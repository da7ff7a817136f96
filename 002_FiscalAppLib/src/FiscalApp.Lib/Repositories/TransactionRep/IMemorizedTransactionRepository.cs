using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Repository contract for memorized transactions — saved transaction
/// definitions, the run history, and the reminder settings. Cloning a
/// template into a real draft goes through the target module's own
/// repository (see MemorizedService), so no document save is duplicated here.
/// </summary>
public interface IMemorizedTransactionRepository
{
    /// <summary>Header list for the grid, with client / warehouse names.</summary>
    Task<List<MemorizedTransaction>> GetListAsync(List<int> branchIds, bool includeInactive);

    /// <summary>Template header + extras, or null when the id doesn't exist.</summary>
    Task<MemorizedTransaction?> GetByIdAsync(int id);

    /// <summary>Active templates whose DueDate is on/before <paramref name="asOf"/> — the reminder + Needs-attention feed.</summary>
    Task<List<MemorizedTransaction>> GetDueAsync(DateTime asOf, List<int> branchIds);

    /// <summary>Count of active templates due on/before <paramref name="asOf"/> (dashboard widget).</summary>
    Task<int> CountDueAsync(DateTime asOf, List<int> branchIds);

    /// <summary>Insert (Id == 0) or update; returns the template id.</summary>
    Task<int> SaveAsync(MemorizedTransaction model, int userId);

    /// <summary>Deletes the template and its extras + run history; false when not found.</summary>
    Task<bool> DeleteAsync(int id);

    /// <summary>Run history for one template, newest first.</summary>
    Task<List<MemorizedTransactionRun>> GetRunsAsync(int id);

    /// <summary>
    /// The template's reference date as a "yyyy-MM-dd" string if it already
    /// has a CREATED run for <paramref name="dueDate"/>, otherwise null.
    /// Advisory only; the authoritative save firewall still blocks duplicates.
    /// </summary>
    Task<string?> CheckOccurrenceAsync(int id, MemorizedDocType docType, DateTime? dueDate);

    /// <summary>
    /// Records a run on the audit trail WITHOUT touching the template's run
    /// gate: run_count/last_run_at/next_due
    /// drive the reminder + Needs-attention feed and are intentionally left
    /// alone; the per-date gate is the memorized_transaction_run row itself
    /// (unique on (template, run_date)).
    /// </summary>
    Task RecordRunAsync(int id, DateTime? dueDate, MemorizedRunStatus status,
        string? refType, int? refTrId, string? note, int userId);

    /// <summary>Reminder settings singleton (row 1; seeded by DB.cs). Defaults when the row is absent.</summary>
    Task<MemorizedReminderSetting> GetReminderSettingAsync();

    /// <summary>Persists the three reminder flags (Enabled, ExtendedReminder, ReminderDays).</summary>
    Task SaveReminderSettingAsync(MemorizedReminderSetting setting, int userId);

    /// <summary>
    /// Atomically claims the right to run the roll-up: sets
    /// last_reminder_sent_at = <paramref name="utcNow"/> ONLY if it still equals
    /// <paramref name="previousLastSentAt"/> (a compare-and-set). True = this
    /// caller owns this window's run; false = another tab/client already ran it.
    /// </summary>
    Task<bool> ClaimReminderAsync(DateTime? previousLastSentAt, DateTime utcNow);

    /// <summary>Records the outcome on the CURRENT claimed window's row (does not touch last_reminder_sent_at).</summary>
    Task SetReminderResultAsync(DateTime? lastSentAt, string? error);
}
