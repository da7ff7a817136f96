/*
 * Copies one company's tax templates from the SQL Server source into the MySQL target, all inside
 * the caller's transaction. Each source row is skipped if MigrationIdMap already maps it, or
 * handed to ExistingRecords, which may reuse a target record. Otherwise its two account ids are
 * resolved through the id map, a new template is inserted and the old-to-new id pair is recorded.
 * A failing row is logged and counted in the stage result while the loop carries on.
 */
using Microsoft.Data.SqlClient;
using Dapper;
using MySqlConnector;
using Serilog;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;

namespace FiscalMigrationTool.Migrators.MasterData;

public class TaxTemplateMigrator : IMigrator
{
    /// <summary>
    /// Filtered by CompanyId, so only the configured source company's templates are read.
    /// </summary>
    private const string OldSelectSql = @"
        SELECT
            [Id], [TaxName], [TaxDescription], [TaxType], [TaxRate],
            [RecevableAccId], [PayableAccId]
        FROM [dbo].[TblTaxTemplates]
        WHERE [CompanyId] = @CompanyId";

    /// <summary>
    /// IsGroup is always written as 0, and the trailing LAST_INSERT_ID() returns the new row's id
    /// from the same batch.
    /// </summary>
    private const string NewInsertSql = @"
        INSERT INTO tbltaxtemplate (Name, Description, Type, Rate, RecevableAccId, PayableAccId, IsGroup)
        VALUES (@Name, @Description, @Type, @Rate, @RecevableAccId, @PayableAccId, 0);
        SELECT LAST_INSERT_ID();";

    public string StageName => "TaxTemplates";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction tx,
        IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        var rows = (await oldConn.QueryAsync(OldSelectSql,
            new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = rows.Count;
        log.Information("TaxTemplates: read {Count} rows from old DB", rows.Count);

        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                // Runs inside tx, so a mapping recorded earlier in this same transaction is also
                // found.
                var already = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='TaxTemplate' AND OldId=@OldId",
                    new { OldId = row.Id.ToString() }, tx);
                if (already != null) { result.Skipped++; continue; }

                // A null TaxName becomes an empty string and is passed as both name arguments.
                string name = (string)row.TaxName ?? "";
                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log,
                        row.Id, name, name)) continue;

                // When no id comes back, the insert stores a null account id for that column
                // instead of failing.
                string? mappedRece = await idMap.TryResolveAsync(newConn, tx, "Account", row.RecevableAccId);
                string? mappedPay = await idMap.TryResolveAsync(newConn, tx, "Account", row.PayableAccId);

                long newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                {
                    Name = (string)row.TaxName ?? "",
                    Description = (string?)row.TaxDescription,
                    Type = (int?)row.TaxType,
                    Rate = (decimal)(row.TaxRate ?? 0),
                    RecevableAccId = mappedRece is null ? (long?)null : long.Parse(mappedRece),
                    PayableAccId = mappedPay is null ? (long?)null : long.Parse(mappedPay)
                }, tx);

                // Recording the pair lets the MigrationIdMap check skip this row on a later run.
                await idMap.RecordAsync(newConn, tx, "TaxTemplate", row.Id, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // The old id is kept in the message so the failing source row can be found.
                result.Errors.Add(string.Format("TaxTemplateId={0}: {1}", row.Id, ex.Message));
                log.Error(ex, "Failed migrating TaxTemplateId {OldId}", row.Id);
            }
        }

        log.Information("TaxTemplates: {Inserted} inserted, {Reused} use existing, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Reused, result.Skipped, result.Errors.Count);

        return result;
    }
}
