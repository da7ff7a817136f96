/*
 * Copies one source company's payment modes from SQL Server into MySQL inside the caller's
 * transaction. It reads each mode with its type name and first skips modes already recorded in the
 * id map. It then lets ExistingRecords claim the mode by name, and otherwise inserts a new row.
 * The new id is recorded so that later runs skip the mode. A failure on one mode is logged and
 * added to Errors, and the loop continues.
 */
using Dapper;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using Serilog;

namespace FiscalMigrationTool.Migrators.MasterData;

/// <summary>
/// Migrates TblPaymentMode → tblpaymentmode.
///
/// Key changes:
///   - New table tblpaymentmode has a [DefAccId] column, resolved from the
///     legacy customer pay account through the id map.
///   - A "Cash" type mode is flagged with IsCash.
/// </summary>
public class PaymentModeMigrator : IMigrator
{
    /// <summary>
    /// The LEFT JOIN keeps modes that have no type row, so TypeName can be null.
    /// </summary>
    private const string OldSelectSql = @"
        SELECT
            pm.[Id],
            pm.[ModeName],
            pm.[PayAccIdCustomer],
            pm.[Active],
            pmt.[TypeName]
        FROM [dbo].[TblPaymentMode] pm
        LEFT JOIN [dbo].[TblPaymentModeType] pmt ON pm.[TypeId] = pmt.[Id]
        WHERE pm.[CompanyId] = @CompanyId";

    /// <summary>
    /// Both statements run in one command, so ExecuteScalar returns the new auto-increment id.
    /// </summary>
    private const string NewInsertSql = @"
        INSERT INTO tblpaymentmode (ModeName, DefAccId, IsCash, Active)
        VALUES (@ModeName, @DefAccId, @IsCash, @Active);
        SELECT LAST_INSERT_ID();";

    public string StageName => "PaymentModes";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn,
        MySqlConnection newConn,
        MySqlTransaction tx,
        IdMapService idMap,
        MigrationOptions options,
        ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        var oldModes = (await oldConn.QueryAsync(OldSelectSql,
            new { CompanyId = options.SourceCompanyId })).ToList();

        result.Read = oldModes.Count;
        log.Information("PaymentModes: read {Count} rows from old DB", oldModes.Count);

        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);
        foreach (var mode in oldModes)
        {
            try
            {
                // OldId is stored as text, so the source Id is converted with ToString before the
                // lookup.
                var existingId = await newConn.QuerySingleOrDefaultAsync<string?>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='PaymentMode' AND OldId=@OldId",
                    new { OldId = ((object)mode.Id).ToString() }, tx);

                if (existingId is not null) { result.Skipped++; continue; }

                string modeName = (string)mode.ModeName ?? "";
                // When this returns true, the mode is treated as handled and nothing is inserted.
                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log,
                        (object)mode.Id, modeName, modeName))
                    continue;
                string typeName = (string)mode.TypeName;
                // A null TypeName, from a missing type row, compares unequal, so the mode is not
                // cash.
                bool isCash = string.Equals(typeName, "Cash", StringComparison.OrdinalIgnoreCase);

                // Resolve customer account if available
                string? payAccCode = null;
                // With no pay account, or no mapped account, DefAccId is inserted as null.
                if (mode.PayAccIdCustomer != null)
                    payAccCode = await idMap.TryResolveAsync(newConn, tx, "Account", (object)(int)mode.PayAccIdCustomer);

                // int.Parse throws on a non-numeric mapped id, and the catch turns that into an
                // error entry. A null Active defaults to 1.
                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                {
                    ModeName = modeName ?? "",
                    DefAccId = payAccCode != null ? (long?)int.Parse(payAccCode) : null,
                    IsCash = isCash,
                    Active = (int?)mode.Active ?? 1
                }, tx);

                // Recording the id here makes the check at the top skip this mode on a rerun.
                await idMap.RecordAsync(newConn, tx, "PaymentMode", mode.Id, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // Each row's error is caught separately, so one bad mode does not abort the stage.
                result.Errors.Add($"PaymentModeId={mode.Id}: {ex.Message}");
                log.Error(ex, "Failed migrating PaymentModeId {OldId}", mode.Id);
            }
        }

        log.Information("PaymentModes: {Inserted} inserted, {Reused} use existing, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Reused, result.Skipped, result.Errors.Count);
        return result;
    }
}
