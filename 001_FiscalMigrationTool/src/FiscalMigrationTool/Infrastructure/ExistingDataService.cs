using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// Property names must match the MatchSql aliases, because Dapper maps columns by name.
/// </summary>
internal sealed class ExistingRow
{
    public long Id { get; set; }
    public string? Label { get; set; }
    public string? K1 { get; set; }
    public string? K2 { get; set; }
    public string? K3 { get; set; }
}

public record ExistingDataSummary(ExistingDataSpec Spec, int Count, List<string> Samples);

/// <summary>
/// Reads, reports on and (on request) deletes records that already exist in the
/// target database for the selected stages before the run started.
/// </summary>
public static class ExistingDataService
{
    /// <summary>
    /// Stages with no catalog entry or no pre-existing rows are left out of the result. Samples are
    /// the first five labels by ascending id.
    /// </summary>
    public static async Task<List<ExistingDataSummary>> SummarizeAsync(MySqlConnection cn, IEnumerable<string> stageNames)
    {
        var list = new List<ExistingDataSummary>();
        foreach (var name in stageNames)
        {
            var spec = ExistingDataCatalog.Find(name);
            if (spec is null) continue;

            try
            {
                var rows = await ExistingDataCatalog.LoadPreExistingAsync<ExistingRow>(cn, null, spec, r => r.Id);
                // A row with a NULL label is shown by its id.
                var labels = rows.OrderBy(r => r.Id).Select(r => r.Label ?? r.Id.ToString()).ToList();
                if (labels.Count > 0)
                    list.Add(new ExistingDataSummary(spec, labels.Count, labels.Take(5).ToList()));
            }
            catch (MySqlException)
            {
                // table doesn't exist yet in the target DB — nothing to delete
            }
        }
        return list;
    }

    /// <summary>
    /// Deletes the found records, walking stages bottom-up. Bottom-up alone is not
    /// enough: a parent row can be referenced by rows this tool did NOT import
    /// (users or accounts created by hand beside the migrated data), so a parent
    /// whose delete is refused — foreign key still in use — is kept and reported
    /// with the rows that referenced it.
    /// </summary>
    public static async Task<Dictionary<string, (int Removed, List<string> KeptInUse)>> RemoveAsync(
        MySqlConnection cn, MySqlTransaction tx,
        IEnumerable<string> stageNamesInRunOrder, ILogger log)
    {
        var result = new Dictionary<string, (int Removed, List<string> KeptInUse)>(StringComparer.OrdinalIgnoreCase);
        // Reverse run order removes later stages, whose rows may point at earlier ones, before the
        // rows they reference.
        foreach (var stageName in stageNamesInRunOrder.Reverse())
        {
            var spec = ExistingDataCatalog.Find(stageName);
            if (spec is null) continue;

            var rows = (await ExistingDataCatalog.LoadPreExistingAsync<ExistingRow>(cn, tx, spec, r => r.Id))
                .OrderByDescending(r => r.Id).ToList();

            var removed = 0;
            // children of a removed row are removed before their parent: order by id desc per table
            var pending = rows;
            // Only the latest refusal per row is kept for the warning.
            var lastError = new Dictionary<long, string>();
            while (pending.Count > 0)
            {
                var stillThere = new List<ExistingRow>();
                foreach (var row in pending)
                {
                    try
                    {
                        await cn.ExecuteAsync($"DELETE FROM `{spec.Table}` WHERE `{spec.KeyColumn}` = @Id;",
                            new { row.Id }, tx);
                        removed++;
                    }
                    catch (MySqlException ex) when (ex.ErrorCode is MySqlErrorCode.RowIsReferenced or
                                                                   MySqlErrorCode.RowIsReferenced2)
                    {
                        // something else still points at this row — retry on the next
                        // pass, children first; whatever remains something else uses
                        stillThere.Add(row);
                        lastError[row.Id] = ex.Message;
                    }
                }
                // Each pass either removes at least one row or stops. For example, 3 pending with
                // 1 removed leaves 2 for another pass, and if both are refused again the loop
                // ends.
                if (stillThere.Count == pending.Count) break; // no progress: they are really used
                pending = stillThere;
            }

            var inUse = pending.Select(r => r.Label ?? r.Id.ToString()).ToList();
            foreach (var row in pending)
                log.Warning("{Stage}: existing '{Label}' (Id {Id}) is used by other data and was kept: {Reason}",
                    spec.StageName, row.Label, row.Id, lastError.GetValueOrDefault(row.Id));
            log.Information("{Stage}: removed {Removed} existing records, kept {Kept} still in use",
                spec.StageName, removed, inUse.Count);
            // Results are keyed by StageName, case-insensitive.
            result[spec.StageName] = (removed, inUse);
        }
        return result;
    }
}
