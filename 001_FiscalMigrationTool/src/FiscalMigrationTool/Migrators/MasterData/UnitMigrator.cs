/*
 * Copies the source company's units from the old TblUOM into tblunits, one row at a time, inside
 * the caller's transaction. A row whose old id is already in MigrationIdMap is skipped, and a row
 * that ExistingRecords accepts is left to it. Any other row is inserted, with its code suffixed
 * when taken, and its new id is recorded under "Unit". A failing row is logged and added to
 * Errors, so the remaining rows still run.
 */
using Dapper;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;
using FiscalMigrationTool.Config;

namespace FiscalMigrationTool.Migrators.MasterData;

// TblUOM -> tblunits (UOM_ID is the key the Items and ItemUnits stages resolve through the "Unit" map)
public class UnitMigrator : IMigrator
{
    public string StageName => "Units";

    private const string OldSelectSql = @"
        SELECT UOM_ID, UOM_CODE, UOM_NAME
        FROM TblUOM WHERE CompanyId=@CompanyId";

    private const string CodeExistsSql = @"
        SELECT COUNT(1) FROM tblunits WHERE Code = @Code;";

    private const string NewInsertSql = @"
        INSERT INTO tblunits (Code,Name)
        VALUES (@Code, @Name);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction tx,
        IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        // Read is the count of rows for options.SourceCompanyId; the list is materialised once,
        // before any writes start.
        var rows = (await oldConn.QueryAsync(OldSelectSql, new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = rows.Count;
        log.Information("Units: read {Count} rows from old DB", rows.Count);

        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                // Checking the id map first makes a rerun skip rows already migrated; the old id
                // is passed as its string form.
                var already = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='Unit' AND OldId=@OldId",
                    new { OldId = ((object)row.UOM_ID).ToString() }, tx);
                if (already != null) { result.Skipped++; continue; }

                string code = ((string?)row.UOM_CODE ?? "").Trim();
                string name = ((string?)row.UOM_NAME ?? "").Trim();

                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log,
                        (object)row.UOM_ID, $"{code} - {name}", code, name))
                    continue;

                // A taken code gets the old id appended, e.g. "PCS" with UOM_ID 7 becomes
                // "PCS(7)"; such a row counts as both Renamed and Inserted.
                if (await newConn.ExecuteScalarAsync<long>(CodeExistsSql, new { Code = code }, tx) > 0)
                {
                    var originalCode = code;
                    code = $"{code}({row.UOM_ID})";
                    result.Renamed++;
                    log.Warning("Units: Code '{OriginalCode}' already exists — inserting UOM_ID {OldId} as '{NewCode}' instead", originalCode, row.UOM_ID, code);
                }

                // The insert and LAST_INSERT_ID run in one batch on the same connection, so newId
                // is this row's key.
                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql,
                    new { Code = code, Name = name }, tx);
                await idMap.RecordAsync(newConn, tx, "Unit", row.UOM_ID, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"UOM_ID={row.UOM_ID}: {ex.Message}");
                log.Error(ex, "Failed migrating UOM_ID {OldId}", row.UOM_ID);
            }
        }

        log.Information("Units: {Inserted} inserted ({Renamed} with disambiguated code), {Reused} use existing, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Renamed, result.Reused, result.Skipped, result.Errors.Count);

        return result;
    }
}
