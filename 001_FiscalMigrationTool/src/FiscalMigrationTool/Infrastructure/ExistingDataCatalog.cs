using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// What already exists in the target database for a stage, whether to keep or remove.
/// </summary>
/// <param name="MatchSql">a single-table read with columns Id, Label, K1, K2, K3 (any may be NULL):
/// K1/K2/K3 are the identifying values a migrated parent row is matched by
/// (for example a code or a name + type code)</param>
public record ExistingDataSpec(string StageName, string EntityType, string Table, string MatchSql, string KeyColumn = "Id");

/// <summary>
/// Each StageName must be unique, because Find returns the first match. Each MatchSql must alias
/// its columns exactly Id, Label, K1, K2 and K3 so Dapper can fill ExistingRow by name.
/// </summary>
public static class ExistingDataCatalog
{
    public static readonly IReadOnlyList<ExistingDataSpec> All = new List<ExistingDataSpec>
    {
        new("Accounts", "Account", "TblAccount",
            "SELECT t.`Id`, CONCAT(t.`AccNumber`, ' ', t.`AccName`) AS Label, t.`AccName` AS K1, NULL AS K2, NULL AS K3 FROM `TblAccount` t"),

        new("PaymentModes", "PaymentMode", "TblPaymentMode",
            "SELECT t.`Id`, t.`ModeName` AS Label, t.`ModeName` AS K1, NULL AS K2, NULL AS K3 FROM `TblPaymentMode` t"),

        new("TaxTemplates", "TaxTemplate", "TblTaxTemplate",
            "SELECT t.`Id`, CONCAT(t.`Name`, ' (', t.`Rate`, '%)') AS Label, t.`Name` AS K1, NULL AS K2, NULL AS K3 FROM `TblTaxTemplate` t"),

        new("Units", "Unit", "TblUnits",
            "SELECT t.`Id`, CONCAT(t.`Code`, ' - ', t.`Name`) AS Label, t.`Code` AS K1, t.`Name` AS K2, NULL AS K3 FROM `TblUnits` t"),

        new("ItemCategory", "ItemCategory", "TblItemCategory",
            "SELECT t.`Id`, t.`Name` AS Label, t.`Name` AS K1, NULL AS K2, NULL AS K3 FROM `TblItemCategory` t"),

        new("ClientGroup", "ClientGroup", "TblClientGroup",
            "SELECT t.`Id`, t.`Name` AS Label, t.`Name` AS K1, NULL AS K2, NULL AS K3 FROM `TblClientGroup` t"),

        new("Clients", "Client", "TblClient",
            "SELECT t.`Id`, CONCAT(t.`ClientCode`, ' ', t.`ClientName`) AS Label, " +
            "CONCAT(t.`TypeCode`, '|', t.`ClientCode`) AS K1, CONCAT(t.`TypeCode`, '|', t.`ClientName`) AS K2, NULL AS K3 FROM `TblClient` t"),

        new("Items", "Item", "TblItem",
            "SELECT t.`ItemId` AS Id, CONCAT(t.`ItemCode`, ' ', t.`ItemName`) AS Label, t.`ItemCode` AS K1, NULL AS K2, NULL AS K3 FROM `TblItem` t",
            KeyColumn: "ItemId"),

        new("ItemUnits", "ItemUnit", "TblItemUnit",
            "SELECT t.`Id`, CONCAT('item ', t.`ItemId`, ' unit ', t.`UnitId`) AS Label, " +
            "CONCAT(t.`ItemId`, '|', t.`UnitId`) AS K1, NULL AS K2, NULL AS K3 FROM `TblItemUnit` t"),
    };

    /// <summary>
    /// Matching ignores case. A stage with no entry gives null, and callers treat that as "nothing
    /// exists".
    /// </summary>
    public static ExistingDataSpec? Find(string stageName) =>
        All.FirstOrDefault(s => s.StageName.Equals(stageName, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Existing records that this tool did NOT bring in.
    ///
    /// Rows whose id this tool recorded as a new id for the entity are left out:
    /// re-running the stages after they failed or were rolled back is normal, and
    /// listing this tool's own rows as "pre-existing" and removing that list would
    /// then delete this run's own committed progress.
    /// </summary>
    internal static async Task<List<T>> LoadPreExistingAsync<T>(
        MySqlConnection cn, MySqlTransaction? tx, ExistingDataSpec spec, System.Func<T, long> id)
    {
        var rows = (await cn.QueryAsync<T>(spec.MatchSql, transaction: tx)).ToList();
        // Nothing is filtered when no rows came back or the MigrationIdMap table is absent. This
        // skips a query that would fail on a first run.
        if (rows.Count == 0 || !await HasIdMapAsync(cn, tx)) return rows;

        // NewId is compared as text. id(r).ToString() must give the same form that
        // IdMapService.RecordAsync stored, e.g. long 42 gives "42".
        var migrated = (await cn.QueryAsync<string>(
            "SELECT NewId FROM MigrationIdMap WHERE EntityType = @EntityType;",
            new { spec.EntityType }, tx)).ToHashSet();
        return rows.Where(r => !migrated.Contains(id(r).ToString())).ToList();
    }

    /// <summary>
    /// The table name is compared in lower case, so MigrationIdMap is found whatever case the
    /// server keeps names in. DATABASE() limits the search to the connected schema.
    /// </summary>
    internal static async Task<bool> HasIdMapAsync(MySqlConnection cn, MySqlTransaction? tx) =>
        await cn.ExecuteScalarAsync<long>(@"
            SELECT COUNT(*) FROM information_schema.tables
            WHERE table_schema = DATABASE() AND LOWER(table_name) = 'migrationidmap'", transaction: tx) > 0;
}
