using Dapper;
using FiscalMigrationTool.Infrastructure;
using MySqlConnector;
using Serilog;
using Microsoft.Data.SqlClient;

namespace FiscalMigrationTool.Migrators.MasterData;

/// <summary>
/// Items:
///   TblItems -> tblitem (flattened, references resolved through the id map)
///
/// TypeId in the new system is a ValueList FK of type 'ItemType':
///   Service=1, Inventory=2, Inventory Assembly=3, FixedAsset=4 (TblItemType's seed)
/// The old system uses small integers — handled via a mapping below.
///
/// Duplicate detection: by ItemCode against records already present
/// in the new database.
/// </summary>
public class ItemMigrator : IMigrator
{
    public string StageName => "Items";

    // Old item-type integer -> new ItemType id
    private int GetTypeId(int? SourceTypeId)
    {
        // A missing source type is treated as type 2 rather than rejected, so rows with a NULL
        // TYPE_ID still insert.
        if (!SourceTypeId.HasValue) return 2; // TrackedGood fallback
        // Any source value not listed falls through to 2. New type 3 is never produced by this
        // mapping.
        return SourceTypeId.Value switch
        {
            1 => 1, // Service
            2 => 2, // TrackedGood (Product)
            5 => 4, // Asset
            7 => 2, // PartItem
            _ => 2  // TrackedGood
        };
    }

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn,
        MySqlTransaction tx, IdMapService idMap,
        Config.MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        const string OldSelectSql = @"
        SELECT
            [ITEM_ID], [ITEM_CODE], [ITEM_PART_NUMBER], [ITEM_NAME], [LOCAL_NAME],
            [SALE_DESC], [BAR_CODE], [ITEM_BRAND], [ITEM_BRAND_MODEL], [ITEM_BRAND_MAKE_YEAR],
            [ITEM_COST], [SELL_PRICE], [CAT_ID], [TYPE_ID], [P_UOM], [HAS_MULTI_UNITS],
            [DEF_UOM_PURC], [DEF_UOM_SALE], [PREF_CLIENT_ID],
            [ACC_CODE_ASSET], [ACC_CODE_INCOME], [ACC_CODE_COGS],
            [ACC_CODE_PRODUCTION], [ACC_CODE_CONSUMPTION], [ACC_CODE_DEPRECIATION],
            [TAX_TEMPLATE_ID], [TAX_TEMPLATE_ID_READONLY],
            [TAX_TEMPLATE_ID_PURCHASE], [TAX_TEMPLATE_ID_PURCHASE_READONLY],
            [ACTIVE], [ReorderLevel], [RackPosition], [TrackingMethod],
            [DefaultExpiryDayCount], [DefaultBestBeforeDayCount], [DefaultAlertDayCount]
        FROM [dbo].[TblItems]
        WHERE [CompanyId] = @CompanyId";

        const string NewInsertSql = @"
        INSERT INTO tblitem
            (TypeId, ItemCode, ItemPartNumber, ItemName, RegionalName, Description, BarCode,
             ItemCost, BaseSellPrice, CatId,
             BaseUnitId, HasMultiUnit, DefUnitPurchase, DefUnitSale, 
             AccIdAsset, AccIdIncome, AccIdCogs, AccIdProduction, AccIdConsumption, 
             AccIdDepreciation, DefSalesTaxId, DefSalesTaxIdReadonly, DefPurchaseTaxId,
             DefPurchaseTaxIdReadonly, IsActive, UserIdAdd, 
             ReorderLevel, RackPosition, TrackingMethod, DefaultExpiryDayCount,
             DefaultBestBeforeDayCount, DefaultAlertDayCount)
        VALUES
            (@TypeId, @ItemCode, @ItemPartNumber, @ItemName, @RegionalName, @Description, @BarCode,
             @ItemCost, @BaseSellPrice, @CatId,
             @BaseUnitId, @HasMultiUnit, @DefUnitPurchase, @DefUnitSale, 
             @AccIdAsset, @AccIdIncome, @AccIdCogs, @AccIdProduction, @AccIdConsumption,
             @AccIdDepreciation, @DefSalesTaxId, @DefSalesTaxIdReadonly, @DefPurchaseTaxId,
             @DefPurchaseTaxIdReadonly, @IsActive, @UserIdAdd, 
             @ReorderLevel, @RackPosition, @TrackingMethod, @DefaultExpiryDayCount,
             @DefaultBestBeforeDayCount, @DefaultAlertDayCount);
        SELECT LAST_INSERT_ID();";

        // Rows are materialized first so that the read count is known before any insert runs.
        var rows = (await oldConn.QueryAsync(OldSelectSql, new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = rows.Count;
        log.Information("Items: read {Count} rows from old DB", rows.Count);

        // Existing records are loaded once for the whole stage, not queried per row.
        var done = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                // Makes reruns idempotent: a row whose old id was already recorded for 'Item' is
                // counted as skipped and never inserted twice. OldId is compared as text, so
                // ITEM_ID is stringified to match.
                string? existingId = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='Item' AND OldId=@OldId",
                    new { OldId = ((object)row.ITEM_ID).ToString() }, tx);
                if (existingId != null)
                {
                    result.Skipped++;
                    continue;
                }

                // A null NewId becomes a NULL FK column. A non-numeric NewId makes long.Parse
                // throw, and the per-row catch records that as an error for the row.
                static long? ParseId(string? s) => s == null ? null : long.Parse(s);

                // ── dedupe by ItemCode ────────────────────────────────────────
                string itemCode = ((string?)row.ITEM_CODE) ?? "";
                // A NULL ITEM_CODE is passed as an empty string, so the ItemCode dedupe always
                // gets a non-null key. When the call returns true the row is considered handled
                // and nothing is inserted.
                if (await done.UseExistingAsync(newConn, tx, idMap, result, log,
                        row.ITEM_ID, $"{itemCode} {(string)row.ITEM_NAME}", itemCode))
                    continue;

                // ── resolve FK references ────────────────────────────────────
                string? catId    = await idMap.TryResolveAsync(newConn, tx, "ItemCategory", row.CAT_ID);
                // Each lookup yields a string id or null, and ParseId turns that into the nullable
                // FK value for the new row.
                string? uomPrim  = await idMap.TryResolveAsync(newConn, tx, "Unit",         row.P_UOM);
                string? uomPurc  = await idMap.TryResolveAsync(newConn, tx, "Unit",         row.DEF_UOM_PURC);
                string? uomSale  = await idMap.TryResolveAsync(newConn, tx, "Unit",         row.DEF_UOM_SALE);
                string? clientId = await idMap.TryResolveAsync(newConn, tx, "Client",       row.PREF_CLIENT_ID);

                // Account references
                string? accAsset       = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_ASSET);
                string? accIncome      = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_INCOME);
                string? accCogs        = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_COGS);
                string? accProd        = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_PRODUCTION);
                string? accCons        = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_CONSUMPTION);
                string? accDepr        = await idMap.TryResolveAsync(newConn, tx, "Account", row.ACC_CODE_DEPRECIATION);

                string? taxSale        = await idMap.TryResolveAsync(newConn, tx, "TaxTemplate", row.TAX_TEMPLATE_ID);
                string? taxSaleRO      = await idMap.TryResolveAsync(newConn, tx, "TaxTemplate", row.TAX_TEMPLATE_ID_READONLY);
                string? taxPurc        = await idMap.TryResolveAsync(newConn, tx, "TaxTemplate", row.TAX_TEMPLATE_ID_PURCHASE);
                string? taxPurcRO      = await idMap.TryResolveAsync(newConn, tx, "TaxTemplate", row.TAX_TEMPLATE_ID_PURCHASE_READONLY);

                // ── build new row ─────────────────────────────────────────────
                var newRow = new
                {
                    TypeId              = GetTypeId((int?)row.TYPE_ID),
                    ItemCode            = (string?)row.ITEM_CODE ?? "",
                    ItemPartNumber      = (string?)row.ITEM_PART_NUMBER,
                    ItemName            = (string?)row.ITEM_NAME ?? "",
                    RegionalName        = (string?)row.LOCAL_NAME,
                    Description         = (string?)row.SALE_DESC,
                    BarCode             = (string?)row.BAR_CODE,
                    ItemCost            = (decimal?)row.ITEM_COST ?? 0m,
                    BaseSellPrice       = (decimal?)row.SELL_PRICE ?? 0m,
                    CatId               = ParseId(catId),

                    BaseUnitId          = ParseId(uomPrim),
                    HasMultiUnit        = DbValue.ToBool(row.HAS_MULTI_UNITS),
                    DefUnitPurchase     = ParseId(uomPurc),
                    DefUnitSale         = ParseId(uomSale),

                    AccIdAsset          = ParseId(accAsset),
                    AccIdIncome         = ParseId(accIncome),
                    AccIdCogs           = ParseId(accCogs),
                    AccIdProduction     = ParseId(accProd),
                    AccIdConsumption    = ParseId(accCons),
                    AccIdDepreciation   = ParseId(accDepr),
                    DefSalesTaxId        = ParseId(taxSale),
                    DefSalesTaxIdReadonly = 0,
                    DefPurchaseTaxId     = ParseId(taxPurc),
                    DefPurchaseTaxIdReadonly = 0,

                    IsActive            = DbValue.ToBool((object)row.ACTIVE, true),
                    UserIdAdd           = options.FiscalAppUserId,

                    ReorderLevel        = (decimal?)row.ReorderLevel ?? 0m,
                    RackPosition        = (string?)row.RackPosition,
                    TrackingMethod      = (int?)row.TrackingMethod ?? 1,
                    DefaultExpiryDayCount      = (int?)row.DefaultExpiryDayCount ?? 30,
                    DefaultBestBeforeDayCount  = (int?)row.DefaultBestBeforeDayCount ?? 5,
                    DefaultAlertDayCount       = (int?)row.DefaultAlertDayCount ?? 7,
                };

                // The trailing SELECT LAST_INSERT_ID() in the insert batch returns the new
                // auto-increment id. Both run on this connection and transaction, so the id is the
                // one for this insert.
                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, newRow,
                    transaction: tx);

                // The mapping is written inside the same transaction as the insert. The lookup at
                // the top of the loop then skips this item on a rerun, and later stages can
                // resolve the old ITEM_ID.
                await idMap.RecordAsync(newConn, tx, "Item", row.ITEM_ID, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // A failing row is recorded and logged, and the loop moves on. One bad item
                // therefore never aborts the rest of the stage.
                result.Errors.Add($"ItemId={row.ITEM_ID}: {ex.Message}");
                log.Error(ex, "Failed migrating ItemId {OldId}", row.ITEM_ID);
            }
        }

        // Inserted, skipped and error counts are reported separately, because a row can be skipped
        // by either the id map or the ItemCode dedupe.
        log.Information("Items: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);

        return result;
    }
}
