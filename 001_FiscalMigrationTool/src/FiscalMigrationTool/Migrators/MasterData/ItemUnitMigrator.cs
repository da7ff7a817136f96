/*
 * Copies one source company's item-unit rows from the SQL Server database into the MySQL
 * tblitemunit table, translating item and unit keys through IdMapService. RunAsync reads every
 * joined source row first, then handles each row in turn. It skips the row if MigrationIdMap
 * already maps its key or if either key can't be resolved. Otherwise it lets ExistingRecords reuse
 * a matching target row, or inserts a new row and records the mapping. All writes share the
 * connection and the optional transaction passed in, and a failure on one row is collected in the
 * StageResult instead of ending the stage.
 */
using Dapper;
using FiscalMigrationTool.Infrastructure;
using FiscalMigrationTool.Config;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using Serilog;

namespace FiscalMigrationTool.Migrators.MasterData;

/// <summary>
/// Migrates TblItemUOM → tblitemunit for the configured company.
///
/// Source: [TblItemUOM] iu + [TblItems] i
///   ITEM_ID → ItemId (translated)
///   UOM_ID → UnitId (translated)
///   PACK → Pack (decimal)
///   PRICE → BaseSellPrice
///   BARCODE → BarCode
///   IsBase: i.P_UOM == iu.UOM_ID
///   IsDefaultPurchase: i.DEF_UOM_PURC == iu.UOM_ID
///   IsDefaultSales: i.DEF_UOM_SALE == iu.UOM_ID
///   IsDefaultProduction: i.DEF_UOM_PRODUCTION == iu.UOM_ID
///
/// Dependency: Item + Unit must be migrated first.
/// </summary>
public class ItemUnitMigrator : IMigrator
{
    /// <summary>
    /// Also passed to ExistingRecords.LoadAsync, so it ties the loaded records to this stage.
    /// </summary>
    public string StageName => "ItemUnits";

    /// <summary>
    /// The inner join drops unit rows whose item has no TblItems row, and the company filter
    /// applies to the item, not the unit row.
    /// </summary>
    private const string OldSelectSql = @"
        SELECT
            iu.[ITEM_ID], iu.[UOM_ID], iu.[PACK], iu.[PRICE], iu.[BARCODE],
            i.[P_UOM], i.[DEF_UOM_PURC], i.[DEF_UOM_SALE], i.[DEF_UOM_PRODUCTION]
        FROM [dbo].[TblItemUOM] iu
        INNER JOIN [dbo].[TblItems] i ON i.[ITEM_ID] = iu.[ITEM_ID]
        WHERE i.[CompanyId] = @CompanyId";

    /// <summary>
    /// LAST_INSERT_ID returns the auto-increment id generated on this connection, which
    /// ExecuteScalarAsync reads back as the new key.
    /// </summary>
    private const string NewInsertSql = @"
        INSERT INTO tblitemunit
            (ItemId, UnitId, Pack, BaseSellPrice, BarCode, IsBase, IsDefaultPurchase, IsDefaultSales, IsDefaultProduction)
        VALUES
            (@ItemId, @UnitId, @Pack, @BaseSellPrice, @BarCode, @IsBase, @IsDefaultPurchase, @IsDefaultSales, @IsDefaultProduction);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction? tx,
        IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        // Read counts every joined row, including those later skipped or failed.
        var oldRows = (await oldConn.QueryAsync(OldSelectSql, new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = oldRows.Count;
        log.Information("ItemUnits: read {Count} rows from old DB", oldRows.Count);

        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var r in oldRows)
        {
            // For example, ITEM_ID 12 and UOM_ID 3 give "12_3". The same string is used for the
            // lookup below and for RecordAsync, so both must keep this format.
            var oldKey = $"{r.ITEM_ID}_{r.UOM_ID}";

            try
            {
                // Idempotency
                var already = await newConn.QuerySingleOrDefaultAsync<string?>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='ItemUnit' AND OldId=@OldId",
                    new { OldId = oldKey }, transaction: tx);

                if (already != null) { result.Skipped++; continue; }

                // Resolve Item
                string? newItemId = await idMap.TryResolveAsync(newConn, tx, "Item", (object)r.ITEM_ID);
                // A null result means no Item mapping exists, so the row is counted as skipped
                // rather than as an error.
                if (newItemId == null)
                {
                    result.Skipped++;
                    log.Warning("ItemUnits: skipping ITEM_ID {ItemId}/UOM_ID {UomId} — item was not migrated (different company, failed, or skipped)",
                        r.ITEM_ID, r.UOM_ID);
                    continue;
                }

                // Resolve Unit
                string? newUnitId = await idMap.TryResolveAsync(newConn, tx, "Unit", (object)r.UOM_ID);
                if (newUnitId == null)
                {
                    result.Skipped++;
                    log.Warning("ItemUnits: skipping ITEM_ID {ItemId}/UOM_ID {UomId} — unit was not migrated",
                        r.ITEM_ID, r.UOM_ID);
                    continue;
                }

                // Idempotency 2
                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log,
                        oldKey, oldKey, $"{newItemId}|{newUnitId}")) continue;

                // Each flag is true only when the item's column is non-null and equals this row's
                // UOM_ID after both are converted to Int64. For example, P_UOM 3 with UOM_ID 3
                // sets IsBase.
                bool isBase = r.P_UOM is not null && Convert.ToInt64(r.P_UOM) == Convert.ToInt64(r.UOM_ID);
                bool isDefPurc = r.DEF_UOM_PURC is not null && Convert.ToInt64(r.DEF_UOM_PURC) == Convert.ToInt64(r.UOM_ID);
                bool isDefSale = r.DEF_UOM_SALE is not null && Convert.ToInt64(r.DEF_UOM_SALE) == Convert.ToInt64(r.UOM_ID);
                bool isDefProd = r.DEF_UOM_PRODUCTION is not null && Convert.ToInt64(r.DEF_UOM_PRODUCTION) == Convert.ToInt64(r.UOM_ID);

                // A null PACK becomes 1 and a null PRICE becomes 0. long.Parse throws on a
                // non-numeric mapped id, and that lands in the catch below.
                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                {
                    ItemId = long.Parse(newItemId),
                    UnitId = long.Parse(newUnitId),
                    Pack = (decimal?)r.PACK ?? 1m,
                    BaseSellPrice = (decimal?)r.PRICE ?? 0m,
                    BarCode = (string?)(string?)r.BARCODE,
                    IsBase = isBase,
                    IsDefaultPurchase = isDefPurc,
                    IsDefaultSales = isDefSale,
                    IsDefaultProduction = isDefProd
                }, transaction: tx);

                // Recording the mapping makes the first check skip this row on a rerun.
                await idMap.RecordAsync(newConn, tx, "ItemUnit", oldKey, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // The loop goes on to the next row, so one bad row doesn't stop the stage.
                result.Errors.Add($"ITEM_ID={r.ITEM_ID}/UOM_ID={r.UOM_ID}: {ex.Message}");
                log.Error(ex, "Failed migrating ItemUOM ITEM_ID={ItemId} UOM_ID={UomId}", r.ITEM_ID, r.UOM_ID);
            }
        }

        log.Information("ItemUnits: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);
        return result;
    }
}
