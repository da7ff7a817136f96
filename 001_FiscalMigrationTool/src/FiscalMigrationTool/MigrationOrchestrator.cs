/*
 * Opens connections to the old SQL Server database and the new MySQL database, makes sure the
 * id-map table exists, then runs the selected stages through their registered migrators inside one
 * MySQL transaction. Stages set to Replace have their existing rows removed first, and the removal
 * counts are attached to those stages' results. The first failing stage rolls everything back. If
 * every stage succeeds, a dry run rolls back and a real run commits, and Outcome records which of
 * these happened.
 */
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using FiscalMigrationTool.Migrators;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool;

/// <summary>
/// NotRun is the default value, so Outcome stays NotRun if RunAsync was never called or threw
/// before any rollback or commit.
/// </summary>
public enum MigrationOutcome
{
    NotRun,
    Committed,
    TestRunRolledBack,
    StoppedOnErrors
}

/// <summary>
/// Runs the stages you selected (<see cref="MigrationOptions.StagesToRun"/>), in
/// order, inside ONE MySQL transaction on the NEW app.
/// </summary>
public class MigrationOrchestrator
{
    private readonly MigrationOptions _options;
    private readonly ILogger _log;
    private readonly Dictionary<string, IMigrator> _migrators;

    public MigrationOrchestrator(MigrationOptions options, ILogger log, IEnumerable<IMigrator> migrators)
    {
        _options = options;
        _log = log;
        // Keyed by each migrator's StageName, so ToDictionary throws if two migrators share a
        // name; lookups here are case-sensitive, unlike StageCatalog.Find.
        _migrators = migrators.ToDictionary(m => m.StageName, m => m);
    }

    /// <summary>What actually happened to the database (commit / rollback / stopped).</summary>
    public MigrationOutcome Outcome { get; private set; }

    public async Task<List<StageResult>> RunAsync(Action<string>? onStageStarting = null)
    {
        var results = new List<StageResult>();
        await using var oldConn = new SqlConnection(_options.OldAppConnectionString);
        await using var newConn = new MySqlConnection(_options.NewAppConnectionString);
        await oldConn.OpenAsync();
        await newConn.OpenAsync();

        // Runs before the transaction starts, so the table survives a rollback; in MySQL, a CREATE
        // TABLE inside the transaction would also commit it implicitly.
        await EnsureIdMapTableAsync(newConn);
        var idMap = new IdMapService(_options.NewAppConnectionString);

        await using var tx = await newConn.BeginTransactionAsync();

        _log.Information("=== Starting migration for {Customer} (DryRun={DryRun}) ===", _options.CustomerName, _options.DryRun);

        // 1) Clean out old data for any current-side stage set to "Replace",
        //    BEFORE the migrators re-insert. (Keep-both imports over the top.)
        var replaceStages = _options.StagesToRun
            .Where(s => _options.ExistingData.TryGetValue(s, out var m) && m == ExistingDataMode.Replace)
            .ToList();

        // When no stage uses Replace, the removal call is skipped and an empty dictionary keeps
        // the later lookup uniform.
        var removed = replaceStages.Count == 0
            ? new Dictionary<string, (int Removed, List<string> KeptInUse)>()
            : await ExistingDataService.RemoveAsync(newConn, tx, replaceStages, _log);

        foreach (var stageName in _options.StagesToRun)
        {
            // A stage with no matching migrator is logged and skipped without failing the run.
            if (!_migrators.TryGetValue(stageName, out var m))
            {
                _log.Warning("No migrator registered for stage '{Stage}' — skipping. Add it to Program.cs's migrator list.", stageName);
                continue;
            }
            onStageStarting?.Invoke(stageName);
            var result = await m.RunAsync(oldConn, newConn, tx, idMap, _options, _log);
            // Only Replace stages have an entry, so other stages keep whatever Removed and
            // KeptInUse their migrator set.
            if (removed.TryGetValue(stageName, out var rm))
            {
                result.Removed = rm.Removed;
                result.KeptInUse = rm.KeptInUse;
            }
            results.Add(result);

            if (!result.Success)
            {
                _log.Error("Stage '{Stage}' had {Count} errors. Stopping before committing — fix and re-run.",
                    stageName, result.Errors.Count);
                // Every earlier stage shares this transaction, so its work is undone too, and
                // later stages never run; the returned list still includes the failing stage.
                await tx.RollbackAsync();
                Outcome = MigrationOutcome.StoppedOnErrors;
                return results;
            }
        }

        if (_options.DryRun)
        {
            _log.Warning("DryRun=true — rolling back all changes. Set DryRun=false in appsettings.json to commit for real.");
            await tx.RollbackAsync();
            Outcome = MigrationOutcome.TestRunRolledBack;
        }
        else
        {
            await tx.CommitAsync();
            Outcome = MigrationOutcome.Committed;
            _log.Information("=== Migration committed for {Customer} ===", _options.CustomerName);
        }
        return results;
    }

    // Map tables live on the NEW app database.
    private static async Task EnsureIdMapTableAsync(MySqlConnection conn)
    {
        // The unique key on (EntityType, OldId) allows one new id per old id of each entity type,
        // and IF NOT EXISTS leaves an existing table untouched.
        await using var cmd = new MySqlCommand(@"
    CREATE TABLE IF NOT EXISTS MigrationIdMap (
        Id           BIGINT AUTO_INCREMENT PRIMARY KEY,
        EntityType   VARCHAR(100) NOT NULL,
        OldId        VARCHAR(100) NOT NULL,
        NewId        VARCHAR(100) NOT NULL,
        CreatedAtUtc DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
        UNIQUE KEY UQ_MigrationIdMap (EntityType, OldId)
    );", conn);
        await cmd.ExecuteNonQueryAsync();
    }
}
