/*
 * Copies one source company's item categories from the SQL Server database into the MySQL database
 * inside the caller's transaction tx. A row is skipped when MigrationIdMap already holds a NewId
 * for its old ID. Otherwise it is offered to the ExistingRecords helper, which may end its
 * handling. If it is still unhandled, it is inserted, with its old ID appended to the name when
 * that name is taken. The new id and the old ID go to idMap.RecordAsync, and all counts and errors
 * collect in one returned StageResult.
 */
using Dapper;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;
using FiscalMigrationTool.Config;

namespace FiscalMigrationTool.Migrators.MasterData;

public class ItemCategoryMigrator : IMigrator
{
    public string StageName => "ItemCategory";

    /// <summary>
    /// Filters by options.SourceCompanyId, while the target insert stores no company column.
    /// </summary>
    private const string OldSelectSql = @"
        SELECT ID, NAME, DESCRIPTION
        FROM TblItemCategory WHERE CompanyId=@CompanyId";

    private const string NameExistsSql = @"
        SELECT COUNT(1) FROM tblitemcategory WHERE Name = @Name;";

    /// <summary>
    /// The trailing SELECT LAST_INSERT_ID() lets ExecuteScalarAsync return the new row's
    /// auto-increment id in the same call.
    /// </summary>
    private const string NewInsertSql = @"
        INSERT INTO tblitemcategory (Name,Description)
        VALUES (@Name, @Description);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction tx,
        IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        var rows = (await oldConn.QueryAsync(OldSelectSql, new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = rows.Count;
        log.Information("Categories: read {Count} rows from old DB", rows.Count);

        var errors = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                MySqlConnection mapConn = newConn;
                string mapSql = "SELECT NewId FROM MigrationIdMap WHERE EntityType='ItemCategory' AND OldId=@OldId";
                // The query passes OldId as text, so row.ID is converted with ToString.
                var alreadyMigrated = await mapConn.QuerySingleOrDefaultAsync<string>(mapSql,
                    new { OldId = row.ID.ToString() }, tx);
                if (alreadyMigrated != null)
                {
                    result.Skipped++;
                    continue;
                }

                string rawName = (string)row.NAME;
                // A null NAME or DESCRIPTION becomes an empty string, so neither the name check
                // nor the insert receives null.
                var name = rawName ?? "";
                string rawDescription = (string)row.DESCRIPTION;
                var description = rawDescription ?? "";

                if (await errors.UseExistingAsync(newConn, tx, idMap, result, log,
                    (object)row.ID, name, new[] { name }))
                    continue;

                var nameCount = await newConn.ExecuteScalarAsync<long>(NameExistsSql, new { Name = name }, tx);
                if (nameCount > 0)
                {
                    var original = name;
                    // For example, an existing 'Tools' with old ID 7 is inserted as 'Tools(7)',
                    // and the row counts in both Renamed and Inserted.
                    name = $"{name}({row.ID})";
                    result.Renamed++;
                    log.Warning(
                        "Categorys: NAME '{OriginalName}' already exists — inserting ID {OldId} as '{NewName}' instead",
                        original, row.ID, name);
                }

                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql,
                    new { Name = name, Description = description }, tx);
                await idMap.RecordAsync(newConn, tx, "ItemCategory", row.ID, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // A failing row is logged and recorded, and the loop continues with the next row
                // instead of ending the stage.
                result.Errors.Add($"ID={row.ID}: {ex.Message}");
                log.Error(ex, "Failed migrating ID {OldId}", row.ID);
            }
        }

        log.Information("Item Category: {Inserted} inserted ({Renamed} with disambiguated code), {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Renamed, result.Skipped, result.Errors.Count);

        return result;
    }
}
