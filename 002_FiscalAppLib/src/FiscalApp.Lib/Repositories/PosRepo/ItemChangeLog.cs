/*
 * Takes a labelled snapshot of an item's tracked fields, with each value turned into invariant
 * text. A snapshot taken before a save is compared with one taken after it in the same
 * transaction, and the result is one activity-log entry listing the fields that changed. Callers
 * must call SnapshotAsync before the save and pass its list to LogChangesAsync after it. A new
 * item gets its own entry with its code and name.
 */
using System.Data;
using System.Globalization;
using Dapper;
using FiscalApp.Lib.Helpers;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>
/// An item's change timeline, kept in the activity log (RefType "Item"): a created entry, then one
/// entry per save listing each field that changed, old value to new, from snapshots taken around it.
/// </summary>
internal static class ItemChangeLog
{
    private const string RefType = "Item";

    // The fields the timeline follows, by the label it shows them under.
    private const string SnapshotSql = @"
SELECT i.`ItemCode` AS `Code`, i.`ItemName` AS `Name`, i.`RegionalName` AS `Regional name`, i.`Description`,
       i.`BarCode` AS `Barcode`, i.`ItemPartNumber` AS `Part number`, i.`ItemBrand` AS `Brand`, i.`ItemBrandModel` AS `Model`,
       t.`TypeName` AS `Type`, c.`Name` AS `Category`, s.`Name` AS `Sub category`, u.`Code` AS `Base unit`,
       i.`ItemCost` AS `Cost`, i.`BaseSellPrice` AS `Sell price`, st.`Name` AS `Sales tax`, pt.`Name` AS `Purchase tax`,
       i.`ReorderLevel` AS `Reorder level`, i.`RackPosition` AS `Rack position`,
       i.`PosDisplayName` AS `POS name`, i.`IsActive` AS `Active`
FROM `TblItem` i
LEFT JOIN `TblItemType` t ON t.`Id` = i.`TypeId`
LEFT JOIN `TblItemCategory` c ON c.`Id` = i.`CatId`
LEFT JOIN `TblItemSubCategory` s ON s.`Id` = i.`SubCatId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
LEFT JOIN `TblTaxTemplate` st ON st.`Id` = i.`DefSalesTaxId`
LEFT JOIN `TblTaxTemplate` pt ON pt.`Id` = i.`DefPurchaseTaxId`
WHERE i.`ItemId` = @ItemId;";

    public static async Task<List<KeyValuePair<string, string>>> SnapshotAsync(IDbConnection cn, IDbTransaction transaction, int itemId)
    {
        // Each column alias is the label. A missing item gives an empty list, so a later
        // LogChangesAsync against it reports every field as changed from "(empty)".
        var row = (IDictionary<string, object>?)await cn.QuerySingleOrDefaultAsync(SnapshotSql, new { ItemId = itemId }, transaction);
        return row == null
            ? new List<KeyValuePair<string, string>>()
            : row.Select(f => new KeyValuePair<string, string>(f.Key, Text(f.Value))).ToList();
    }

    public static async Task LogCreatedAsync(IDbConnection cn, IDbTransaction transaction, int itemId, int userId)
    {
        var item = await cn.QuerySingleOrDefaultAsync<(string ItemCode, string ItemName)>(
            "SELECT `ItemCode`, `ItemName` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { ItemId = itemId }, transaction);
        await ActivityLogHelper.LogAsync(cn, transaction, RefType, itemId, "Created",
            $"Item {item.ItemCode} {item.ItemName} created.", userId);
    }

    /// <summary>Logs what changed since the snapshot; nothing when the save changed none of the fields.</summary>
    public static async Task LogChangesAsync(IDbConnection cn, IDbTransaction transaction, int itemId,
        List<KeyValuePair<string, string>> before, int userId, string action)
    {
        var old = before.ToDictionary(f => f.Key, f => f.Value);
        // A field is listed when it is new or its text differs, e.g. "Cost: 10 → 12.5"; blank text
        // shows as "(empty)". Only fields in the after snapshot are walked.
        var changes = (await SnapshotAsync(cn, transaction, itemId))
            .Where(f => !old.TryGetValue(f.Key, out var was) || was != f.Value)
            .Select(f => $"{f.Key}: {(old.TryGetValue(f.Key, out var was) && was.Length > 0 ? was : "(empty)")} → {(f.Value.Length > 0 ? f.Value : "(empty)")}")
            .ToList();
        if (!changes.Any())
            return;

        var description = string.Join("; ", changes);
        // Caps the text at 1000 characters: the first 997 are kept, plus "...".
        if (description.Length > 1000)
            description = description[..997] + "...";
        await ActivityLogHelper.LogAsync(cn, transaction, RefType, itemId, action, description, userId);
    }

    /// <summary>
    /// Every snapshot value passes through here, so changes are compared as text. Decimals keep up
    /// to four places (12.5000 becomes "12.5"), booleans read Yes or No, other formattable values
    /// use the invariant culture, and strings are trimmed.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "",
        decimal d => d.ToString("0.####", CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()?.Trim() ?? ""
    };
}
