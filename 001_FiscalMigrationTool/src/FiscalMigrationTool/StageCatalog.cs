/*
 * Describes the nine master-data stages and builds one migrator of each kind. Each stage records
 * its name, a title, its id-map entity type, the target table on the new side, a SQL count query
 * for the old source, and the stages it depends on. In All, every DependsOn entry names a stage
 * listed earlier, so walking the list in order meets dependencies first. Find looks a stage up by
 * name, ignoring case.
 */
using FiscalMigrationTool.Migrators;
using FiscalMigrationTool.Migrators.MasterData;

namespace FiscalMigrationTool;

/// <summary>
/// Everything the wizard needs to know about the master-data stages.
/// </summary>
public record StageInfo(
    string StageName,
    string Title,
    string EntityType,    // MigrationIdMap.EntityType
    string TargetTable,   // current-side table for the stage
    string SourceCountSql,
    string[] DependsOn);

public static class StageCatalog
{
    public static readonly IReadOnlyList<StageInfo> All = new List<StageInfo>
    {
        new("Accounts",      "Chart of accounts",           "Account",       "TblAccount",
            "SELECT COUNT(*) FROM TblAccount WHERE AccTypeId != 99 AND CompanyId = @CompanyId",
            Array.Empty<string>()),
        new("PaymentModes",  "Payment modes",               "PaymentMode",   "TblPaymentMode",
            "SELECT COUNT(*) FROM TblPaymentMode WHERE CompanyId = @CompanyId",
            new[] { "Accounts" }),
        new("TaxTemplates",  "Tax templates",               "TaxTemplate",   "TblTaxTemplate",
            "SELECT COUNT(*) FROM TblTaxTemplates WHERE CompanyId = @CompanyId",
            new[] { "Accounts" }),
        new("Units",         "Units of measure",            "Unit",          "TblUnits",
            "SELECT COUNT(*) FROM TblUOM WHERE CompanyId = @CompanyId",
            Array.Empty<string>()),
        new("ItemCategory",  "Item categories",             "ItemCategory",  "TblItemCategory",
            "SELECT COUNT(*) FROM TblItemCategory WHERE CompanyId = @CompanyId",
            Array.Empty<string>()),
        new("ClientGroup",   "Client groups",               "ClientGroup",   "TblClientGroup",
            "SELECT COUNT(*) FROM TblClientGroup WHERE CompanyId = @CompanyId",
            Array.Empty<string>()),
        new("Clients",       "Customers and vendors",       "Client",        "TblClient",
            "SELECT COUNT(*) FROM TblClients WHERE CompanyId = @CompanyId",
            new[] { "ClientGroup", "PaymentModes", "TaxTemplates" }),
        new("Items",         "Items",                       "Item",          "TblItem",
            "SELECT COUNT(*) FROM TblItems WHERE CompanyId = @CompanyId",
            new[] { "Accounts", "TaxTemplates", "Units", "ItemCategory" }),
        new("ItemUnits",     "Item units and barcodes",     "ItemUnit",      "TblItemUnit",
            "SELECT COUNT(*) FROM TblItemUOM iu INNER JOIN TblItems i ON i.ITEM_ID = iu.ITEM_ID WHERE i.CompanyId = @CompanyId",
            new[] { "Items", "Units" })
    };

    /// <summary>
    /// Returns null when no stage matches; "items" and "Items" find the same entry.
    /// </summary>
    public static StageInfo? Find(string stageName)
        => All.FirstOrDefault(s => s.StageName.Equals(stageName, StringComparison.OrdinalIgnoreCase));

    /// <summary>One instance of every migrator.</summary>
    public static List<IMigrator> CreateMigrators() => new()
    {
        new AccountMigrator(),
        new PaymentModeMigrator(),
        new TaxTemplateMigrator(),
        new UnitMigrator(),
        new ItemCategoryMigrator(),
        new ClientGroupMigrator(),
        new ClientMigrator(),
        new ItemMigrator(),
        new ItemUnitMigrator()
    };
}
