using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// The records that already exist in the target database for a stage, indexed by
/// their identifying values K1/K2/K3, so an old record with the same name or code
/// uses the existing row instead of being inserted again.
/// </summary>
public class ExistingRecords
{
    private readonly ExistingDataSpec? _spec;
    /// <summary>
    /// There is one index per key position (K1, K2, K3). A value shared by several rows keeps all
    /// of them, so TryMatch can refuse it as ambiguous.
    /// </summary>
    private readonly List<Dictionary<string, List<ExistingRow>>> _byKey = new() { new(), new(), new() };

    private ExistingRecords(ExistingDataSpec? spec) => _spec = spec;

    public int Count { get; private set; }

    /// <summary>
    /// Blank keys never index or match. " ABC " and "abc" count as the same key.
    /// </summary>
    private static string? Norm(string? key) =>
        string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToLowerInvariant();

    public static async Task<ExistingRecords> LoadAsync(MySqlConnection cn, MySqlTransaction tx, string stageName, ILogger log)
    {
        var spec = ExistingDataCatalog.Find(stageName);
        var records = new ExistingRecords(spec);
        // With no catalog entry the result is empty, Count stays 0 and nothing ever matches.
        if (spec is null) return records;

        var rows = await ExistingDataCatalog.LoadPreExistingAsync<ExistingRow>(cn, tx, spec, r => r.Id);
        records.Count = rows.Count;
        foreach (var row in rows)
        {
            var keys = new[] { row.K1, row.K2, row.K3 };
            for (var i = 0; i < keys.Length; i++)
            {
                var key = Norm(keys[i]);
                if (key is null) continue;
                if (!records._byKey[i].TryGetValue(key, out var matches))
                    records._byKey[i][key] = matches = new List<ExistingRow>();
                matches.Add(row);
            }
        }
        if (rows.Count > 0)
            log.Information("{Stage}: {Count} existing records in the new database; old records with the same name/code use them",
                stageName, rows.Count);
        return records;
    }

    /// <summary>
    /// Looks the keys up in order (K1, K2, K3); a key only matches when exactly one
    /// existing record has it.
    /// </summary>
    public bool TryMatch(out long id, out string label, params string?[] keys)
    {
        id = 0;
        label = "";
        // keys[i] is looked up only in index i, so argument order matters. Keys past the third are
        // ignored.
        for (var i = 0; i < keys.Length && i < _byKey.Count; i++)
        {
            var key = Norm(keys[i]);
            // An ambiguous key is skipped and the next key is tried.
            if (key is not null && _byKey[i].TryGetValue(key, out var matches) && matches.Count == 1)
            {
                id = matches[0].Id;
                label = matches[0].Label ?? key;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the old record matches an existing one, maps its old id to the existing
    /// row and counts it as reused; the caller then skips the insert.
    /// </summary>
    public async Task<bool> UseExistingAsync(MySqlConnection cn, MySqlTransaction tx, IdMapService idMap,
        StageResult result, ILogger log, object oldId, string oldLabel, params string?[] composites)
    {
        if (_spec is null || !TryMatch(out var id, out var label, composites)) return false;

        await idMap.RecordAsync(cn, tx, _spec.EntityType, oldId, id);
        result.Reused++;
        log.Information("{Stage}: old {OldId} '{OldLabel}' uses existing '{Existing}' (Id {NewId})",
            _spec.StageName, oldId, oldLabel, label, id);
        return true;
    }
}
