using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// Maps the old (legacy) ids of migrated records to the new IDs this tool produced.
///
/// Usage pattern inside a stage:
///   1) After INSERTing into NEW, capture LAST_INSERT_ID() and call
///      RecordAsync(newConn, tx, entityType, oldId, newId).
///   2) Before INSERTing a row in a higher level (e.g. movement header) that
///      references a master, call ResolveAsync to translate the old FK value
///      carried in legacy data into the new DB FK value.
/// </summary>
public class IdMapService
{
    private readonly string _newConnString;
    // simple in-run cache so resolving the same pair repeatedly doesn't hit the DB
    private readonly Dictionary<string, string> _cache = new();

    public IdMapService(string newConnString) => _newConnString = newConnString;

    /// <summary>
    /// For example, ("Item", "42") gives "Item::42".
    /// </summary>
    private static string Key(string entityType, string oldId) => entityType + "::" + oldId;

    /// <summary>
    /// Record a mapping. Usually called from within the same transaction as the
    /// insert it describes, so it only becomes visible if the batch commits.
    /// </summary>
    public async Task RecordAsync(MySqlConnection conn, MySqlTransaction tx, string entityType, object oldId, object newId)
    {
        // Ids are stored as text, so an int 42 and a long 42 map to the same entry.
        var oldIdStr = oldId.ToString()!;
        var newIdStr = newId.ToString()!;
        // Recording the same old id again replaces NewId instead of failing, provided a unique key
        // covers EntityType and OldId.
        await conn.ExecuteAsync(@"
            INSERT INTO MigrationIdMap (EntityType, OldId, NewId)
            VALUES (@EntityType, @OldId, @NewId)
            ON DUPLICATE KEY UPDATE NewId = VALUES(NewId);",
            new { EntityType = entityType, OldId = oldIdStr, NewId = newIdStr }, transaction: tx);
        // The cache is written at once. Whether tx later commits or rolls back does not change it.
        _cache[Key(entityType, oldIdStr)] = newIdStr;
    }

    /// <summary>
    /// Translate an old (legacy) FK value into its new-DB counterpart.
    /// Throws if no mapping was recorded, which means the parent row either hasn't
    /// been migrated in an earlier stage, or its own insert failed/was skipped.
    /// </summary>
    public async Task<string> ResolveAsync(MySqlConnection conn, string entityType, object oldId)
    {
        var oldIdStr = oldId.ToString()!;
        var cacheKey = Key(entityType, oldIdStr);
        // All overloads share one cache, so a cached pair is answered without querying.
        if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

        var newIdStr = await conn.QuerySingleOrDefaultAsync<string>(@"
            SELECT NewId FROM MigrationIdMap
            WHERE EntityType = @EntityType AND OldId = @OldId;",
            new { EntityType = entityType, OldId = oldIdStr });
        if (newIdStr is null) throw new InvalidOperationException(
            $"No id mapping found for {entityType} old id '{oldIdStr}'. " +
            $"Check that {entityType} was migrated before this record, and that it didn't fail/skip.");

        _cache[cacheKey] = newIdStr;
        return newIdStr;
    }

    /// <summary>Null-tolerant variant for optional FKs in source data.</summary>
    public async Task<string?> TryResolveAsync(MySqlConnection conn, string entityType, object? oldId)
    {
        if (oldId is null) return null;
        // Every InvalidOperationException becomes null here, not only a missing mapping.
        try { return await ResolveAsync(conn, entityType, oldId); } catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Same as ResolveAsync, but runs inside the caller's transaction.
    /// Use this when a parent row may have been inserted earlier in the same
    /// uncommitted transaction — the mapping row is only visible in that transaction.
    /// </summary>
    public async Task<string> ResolveAsync(MySqlConnection conn, MySqlTransaction tx, string entityType, object oldId)
    {
        var oldIdStr = oldId.ToString()!;
        var cacheKey = Key(entityType, oldIdStr);
        if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

        var newIdStr = await conn.QuerySingleOrDefaultAsync<string>(@"
        SELECT NewId FROM MigrationIdMap
        WHERE EntityType = @EntityType AND OldId = @OldId;",
            new { EntityType = entityType, OldId = oldIdStr }, transaction: tx);
        if (newIdStr is null) throw new InvalidOperationException(
            $"No id mapping found for {entityType} old id '{oldIdStr}'. " +
            $"Check that {entityType} was migrated before this record, and that it didn't fail/skip.");

        _cache[cacheKey] = newIdStr;
        return newIdStr;
    }

    /// <summary>Null-tolerant variant of the transactional ResolveAsync.</summary>
    public async Task<string?> TryResolveAsync(MySqlConnection conn, MySqlTransaction tx, string entityType, object? oldId)
    {
        if (oldId is null) return null;
        // Only the "No id mapping found" message thrown above becomes null. Changing that text
        // makes missing mappings throw here.
        try { return await ResolveAsync(conn, tx, entityType, oldId); } catch (InvalidOperationException ex) when (ex.Message.StartsWith("No id mapping found")) { return null; }
    }
}
