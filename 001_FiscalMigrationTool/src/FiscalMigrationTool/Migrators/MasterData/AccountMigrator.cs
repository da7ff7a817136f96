using Dapper;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Migrators.MasterData;

// ============================================================
// TblAccount -> tblaccount
//
// Old DB : TblAccount         Id, CompanyId, ParentId (self-ref, nullable),
//                             AccountLevel, AccTypeId, AccNumber, AccName,
//                             LocalName, Description, FullPathName, Note,
//                             Freeze, Active, OpBalTrId, IsGroup
// New DB : tblaccount         ParentId, AccountLevel, AccTypeId, AccNumber,
//                             AccName, RegionalName, Description, Note,
//                             IsFreeze, IsActive, IsGroup, IsLocked,
//                             FullPathName, UserIdCreated
//
// Old DB is untouched - SELECT only.
//
// ParentId is a self-reference, so parents must be inserted before
// their children: rows are retried across passes until resolved or no
// progress is made (then the remainder is reported as missing-parent).
// ============================================================
public class AccountMigrator : IMigrator
{
    public string StageName => "Accounts";

    /// <summary>
    /// Accounts with AccTypeId 99 are never read, so any child of such an account ends up
    /// unresolved.
    /// </summary>
    private const string OldSelectSql = @"
        SELECT
            [Id], [CompanyId], [ParentId], [AccountLevel], [AccTypeId], [AccNumber],
            [AccName], [LocalName], [Description], [FullPathName], [Note],
            [Freeze], [Active], [OpBalTrId], [IsGroup]
        FROM [dbo].[TblAccount]
        WHERE [AccTypeId]!=99 AND [CompanyId] = @CompanyId";

    private const string NewDeleteSql =
        "DELETE FROM tblaccount";

    private const string NewInsertSql = @"
        INSERT INTO tblaccount
            (ParentId, AccTypeId, AccNumber, AccName, RegionalName, Description, Note,
             IsFreeze, IsActive, IsGroup, IsLocked, FullPathName, AccountLevel,
             UserIdCreated)
        VALUES
            (@ParentId, @AccTypeId, @AccNumber, @AccName, @RegionalName, @Description, @Note,
             @IsFreeze, @IsActive, @IsGroup, @IsLocked, @FullPathName, @AccountLevel,
             @UserIdCreated);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn,
        MySqlConnection newConn,
        MySqlTransaction tx,
        IdMapService idMap,
        MigrationOptions options,
        ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        _ = DateTime.UtcNow;

        // Read the source company's accounts
        var sourceRows = (await oldConn.QueryAsync(
            OldSelectSql,
            new { CompanyId = options.SourceCompanyId })).ToList();
        // Read counts every source row, including those later skipped or reused.
        result.Read = sourceRows.Count;
        log.Information("Accounts: read {Count} rows from old DB", sourceRows.Count);

        // Skip rows already migrated in a prior (e.g. resumed) run
        var pending = new List<dynamic>(sourceRows);
        var preMapped = new List<dynamic>();
        foreach (var row in pending)
        {
            // Rows already in MigrationIdMap from an earlier run count as Skipped and are not
            // reinserted.
            if (await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='Account' AND OldId=@OldId",
                    new { OldId = ((object)row.Id).ToString() }, transaction: tx) is not null)
                result.Skipped++;
            else
                preMapped.Add(row);
        }
        pending = preMapped;

        // Reuse any pre-existing target rows instead of duplicating them
        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);
        if (existing.Count > 0)
        {
            var unmapped = new List<dynamic>();
            foreach (var row in pending)
            {
                string name = (string?)row.AccName ?? "";
                // The lookup key is AccNumber, a space, then AccName. For example, "1101" and
                // "Cash" give "1101 Cash". A null AccNumber leaves a leading space.
                string key = (string?)row.AccNumber + " " + name;
                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log, (object)row.Id, key, name))
                    continue;
                unmapped.Add(row);
            }
            pending = unmapped;
        }

        // Self-referential ParentId: repeatedly insert rows whose parent is
        // already mapped (or null), until nothing resolves. Bounded by row
        // count.
        int maxPasses = sourceRows.Count + 1;
        for (int pass = 0; pass < maxPasses && pending.Count > 0; pass++)
        {
            var resolved = new List<dynamic>();
            foreach (var row in pending)
            {
                object? oldParentObj = row.ParentId;
                string? parentNew = null;

                // A null or zero ParentId marks a root account. Any other value must already be
                // mapped in this run, a prior run, or by reuse of an existing row before the child
                // can be inserted.
                if (oldParentObj is not null && Convert.ToInt64(oldParentObj) != 0)
                {
                    parentNew = await idMap.TryResolveAsync(newConn, tx, "Account", oldParentObj);
                    if (parentNew is null)
                        continue; // parent not inserted yet; retry next pass
                }

                try
                {
                    long newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                    {
                        ParentId        = parentNew is null ? (long?)0 : long.Parse(parentNew),
                        AccTypeId       = (int?)row.AccTypeId,
                        AccNumber       = (string?)row.AccNumber ?? "",
                        AccName         = (string?)row.AccName   ?? "",
                        RegionalName    = (string?)row.LocalName,
                        Description     = (string?)row.Description,
                        Note            = (string?)row.Note,
                        IsFreeze        = DbValue.ToBool((object)row.Freeze, false),
                        IsActive        = DbValue.ToBool((object)row.Active, true),
                        IsGroup         = DbValue.ToBool((object)row.IsGroup, false),
                        IsLocked        = false,
                        FullPathName    = (string?)row.FullPathName,
                        AccountLevel    = (int?)row.AccountLevel,
                        UserIdCreated   = options.FiscalAppUserId
                    }, transaction: tx);

                    // The mapping is recorded in the same transaction, so later rows in this pass
                    // can resolve this account as their parent.
                    await idMap.RecordAsync(newConn, tx, "Account", row.Id, newId);
                    result.Inserted++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"AccountId={row.Id}: {ex.Message}");
                    log.Error(ex, "Failed migrating AccountId {OldId}", row.Id);
                }

                // A row whose insert threw still counts as resolved, so it is not retried. Its
                // children then never find a mapped parent and are reported as stuck at the end.
                resolved.Add(row);
            }

            // An empty pass means no pending parent can ever appear, so further passes would
            // repeat the same result.
            if (resolved.Count == 0)
                break; // no progress this pass -> remainder is unresolvable
            pending = pending.Except(resolved).ToList();
        }

        // Whatever is left needed a ParentId that never got inserted
        // (missing parent, parent outside this CompanyId, or a cycle).
        foreach (var row in pending)
        {
            result.Errors.Add(
                $"AccountId={row.Id}: could not resolve ParentId {row.ParentId} — parent missing, not in this CompanyId, or a cycle");
            log.Error("Accounts: AccountId {OldId} stuck — ParentId {ParentId} never resolved",
                row.Id, row.ParentId);
        }

        log.Information("Accounts: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);

        return result;
    }
}
