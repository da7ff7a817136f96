/*
 * Copies one source company's client groups from the SQL Server database into the MySQL database,
 * row by row inside the caller's transaction. Each source row is skipped if its old Id is already
 * in MigrationIdMap, reused when ExistingRecords accepts it, or else inserted. Each insert records
 * an old-to-new id pair. A failing row is logged and counted, and the remaining rows still run.
 */
using MySqlConnector;
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;

namespace FiscalMigrationTool.Migrators.MasterData;

public class ClientGroupMigrator : IMigrator
{
    public string StageName => "ClientGroup";

    private const string OldSelectSql = @"
        SELECT Id, Name,IsActive
        FROM TblClientGroup WHERE CompanyId=@CompanyId";

    private const string NameExistsSql = @"
        SELECT COUNT(1) FROM tblclientgroup WHERE Name = @Name;";

    private const string NewInsertSql = @"
        INSERT INTO tblclientgroup (Name,IsActive)
        VALUES (@Name, @IsActive);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction tx, IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var r = new StageResult { StageName = StageName };
        // Source rows are filtered by options.SourceCompanyId, but the target insert carries no
        // company column.
        var rows = (await oldConn.QueryAsync(OldSelectSql, new { CompanyId = options.SourceCompanyId })).ToList();
        r.Read = rows.Count;
        log.Information("Client Groups: read {Count} rows from old DB", rows.Count);

        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                var already = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='ClientGroup' AND OldId=@OldId",
                    new { OldId = row.Id.ToString() }, tx);
                // Rows mapped by an earlier run count as Skipped, so the stage can be repeated
                // without duplicating rows.
                if (already != null) { r.Skipped++; continue; }

                string name = (string)row.Name ?? "";

                if (await existing.UseExistingAsync(newConn, tx, idMap, r, log, row.Id, name, name))
                    continue;

                if (await newConn.ExecuteScalarAsync<long>(NameExistsSql, new { Name = name }, tx) > 0)
                {
                    var originalName = name;
                    // A taken name gets the old Id appended; for example, "Retail" with old Id 7
                    // becomes "Retail(7)". The suffixed name is not checked again.
                    name = $"{name}({row.Id})";
                    r.Renamed++;
                    log.Warning("ClientGroup: Name '{OriginalName}' already exists — inserting Id {OldId} as '{NewName}' instead", originalName, row.Id, name);
                }

                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql,
                    new
                    {
                        Name        = name,
                        IsActive    = (bool?)row.IsActive ?? true,
                    }, tx);

                await idMap.RecordAsync(newConn, tx, "ClientGroup", row.Id, newId);
                r.Inserted++;
            }
            catch (Exception ex)
            {
                // Errors are collected per row rather than rethrown, so the transaction is not
                // aborted here.
                r.Errors.Add($"Id={row.Id}: {ex.Message}");
                log.Error(ex, "Failed migrating Id {OldId}", row.Id);
            }
        }

        log.Information("Client Groups: {Inserted} inserted ({Renamed} with disambiguated code), {Skipped} skipped, {Errors} errors",
            r.Inserted, r.Renamed, r.Skipped, r.Errors.Count);

        return r;
    }
}
