/*
 * Validates and stores the point-of-sale details of an item, and reads them back. A menu item has
 * portions, each with recipe lines and modifier-group links; a combo has choice groups, each with
 * options. NormalizePortions only cleans and checks the in-memory model, with no database access.
 * SaveAsync checks the POS group, then picks a validate-then-write routine by TypeId. Each routine
 * matches stored rows against the submitted list: rows missing from the list are deleted, entries
 * with an Id are updated, and entries without one are inserted. All writes use the caller's
 * connection and transaction, and every rule failure throws InvalidOperationException.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>Reads and writes the POS side of a menu item or combo, inside the caller's transaction.</summary>
internal static class PosItemData
{
    /// <summary>Tidies the portions and works out which one is the default.</summary>
    public static void NormalizePortions(Item model)
    {
        // A null list is accepted only for an existing item (ItemId > 0), and nothing is changed.
        // SaveAsync then skips portions, so the stored portions stay as they are. An empty list is
        // not treated this way: it fails the active-portion check below.
        if (model.Portions == null)
        {
            if (model.ItemId <= 0)
                throw new InvalidOperationException("Add at least one portion to the menu item.");
            return;
        }

        foreach (var portion in model.Portions)
        {
            // A null name becomes empty so the length check below rejects it. A blank regional
            // name or barcode is stored as null rather than as whitespace.
            portion.Name = portion.Name?.Trim() ?? string.Empty;
            portion.RegionalName = string.IsNullOrWhiteSpace(portion.RegionalName) ? null : portion.RegionalName.Trim();
            portion.BarCode = string.IsNullOrWhiteSpace(portion.BarCode) ? null : portion.BarCode.Trim();
            if (portion.Name.Length == 0)
                throw new InvalidOperationException("Every portion needs a name.");
            if (portion.Price < 0)
                throw new InvalidOperationException($"Portion '{portion.Name}' cannot have a negative price.");
        }

        // The check runs after trimming and ignores case, so "Large" and " large " count as the
        // same portion.
        var repeated = model.Portions.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (repeated != null)
            throw new InvalidOperationException($"Portion '{repeated.Key}' is entered twice.");

        var active = model.Portions.Where(p => p.IsActive).ToList();
        if (active.Count == 0)
            throw new InvalidOperationException("A menu item needs at least one active portion.");

        // Only active portions can be the default, so the flag is cleared on every inactive one
        // before the active ones are counted.
        foreach (var portion in model.Portions.Where(p => !p.IsActive))
            portion.IsDefault = false;

        // Exactly one active default is kept as it is. With none, the first active portion in list
        // order becomes the default. With several, the first flagged one keeps the flag and the
        // others lose it. Example: active A, B (default), C (default) leaves only B as the
        // default.
        var defaults = active.Where(p => p.IsDefault).ToList();
        if (defaults.Count != 1)
        {
            foreach (var portion in active)
                portion.IsDefault = false;
            (defaults.FirstOrDefault() ?? active[0]).IsDefault = true;
        }

        // Sort orders are renumbered 1..n, inactive portions included. OrderBy is stable, so ties
        // keep list order. Example: A=10, B=5, C=5 becomes B=1, C=2, A=3. The list itself is not
        // reordered.
        var sort = 1;
        foreach (var portion in model.Portions.OrderBy(p => p.SortOrder))
            portion.SortOrder = sort++;
    }

    /// <summary>Saves the type-specific data: portions for a menu item, choice groups for a combo.</summary>
    public static async Task SaveAsync(IDbConnection cn, IDbTransaction transaction, Item model)
    {
        // The group is counted inside the caller's transaction. A null, zero or negative
        // PosGroupId skips the check.
        if (model.PosGroupId is > 0)
        {
            var groupExists = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblPosGroup` WHERE `Id` = @Id;", new { Id = model.PosGroupId }, transaction);
            if (groupExists == 0)
                throw new InvalidOperationException("The selected POS Group does not exist.");
        }

        // If the list for the item's type is null, nothing is written and the stored rows are left
        // alone. Any other item type gets only the group check.
        if (model.TypeId == (int)ItemTypes.MenuItem && model.Portions != null)
            await SavePortionsAsync(cn, transaction, model.ItemId, model.Portions);
        else if (model.TypeId == (int)ItemTypes.Combo && model.ComboGroups != null)
            await SaveComboGroupsAsync(cn, transaction, model.ItemId, model.ComboGroups);
    }

    /// <summary>Loads the type-specific data, including each portion's recipe.</summary>
    public static async Task LoadAsync(IDbConnection cn, Item item)
    {
        // Reads run without a transaction. If the group row is gone, the name comes back null.
        if (item.PosGroupId is > 0)
            item.PosGroupName = await cn.ExecuteScalarAsync<string>(
                "SELECT `Name` FROM `TblPosGroup` WHERE `Id` = @Id;", new { Id = item.PosGroupId });

        // Item types other than these two leave Portions and ComboGroups exactly as they were.
        if (item.TypeId == (int)ItemTypes.MenuItem)
            item.Portions = await LoadPortionsAsync(cn, item.ItemId);
        else if (item.TypeId == (int)ItemTypes.Combo)
            item.ComboGroups = await LoadComboGroupsAsync(cn, item.ItemId);
    }

    // ------------------------------------------------------------------ portions

    private static async Task SavePortionsAsync(IDbConnection cn, IDbTransaction transaction, int itemId, List<MenuItemPortion> portions)
    {
        // Both checks run before any row is touched. The modifier-group check also removes
        // duplicate links from the model's lists.
        await ValidateRecipesAsync(cn, transaction, itemId, portions);
        await ValidateModifierGroupsAsync(cn, transaction, portions);

        var existingIds = (await cn.QueryAsync<int>(
            "SELECT `Id` FROM `TblMenuItemPortion` WHERE `ItemId` = @ItemId;", new { ItemId = itemId }, transaction)).ToHashSet();

        // Without this check, an Id that belongs to another item's portion would let the UPDATE
        // below overwrite that row.
        if (portions.Any(p => p.Id > 0 && !existingIds.Contains(p.Id)))
            throw new InvalidOperationException("One of the portions does not belong to this menu item.");

        // Portions that were removed. One still used by a modifier group or a combo cannot be
        // deleted - it has to be made inactive instead.
        foreach (var removedId in existingIds.Where(id => portions.All(p => p.Id != id)))
        {
            // Returns the first matching usage label, or null when the portion is unused. The
            // doubled quotes put the name in single quotes, so a group named Sauces gives:
            // modifier group 'Sauces'.
            var usedBy = await cn.ExecuteScalarAsync<string>(
                @"
SELECT CONCAT('modifier group ''', g.`Name`, '''') FROM `TblModifierGroupOption` o
INNER JOIN `TblModifierGroup` g ON g.`Id` = o.`GroupId` WHERE o.`PortionId` = @Id
UNION ALL
SELECT CONCAT('combo ''', i.`ItemName`, '''') FROM `TblComboGroupOption` o
INNER JOIN `TblComboGroup` g ON g.`Id` = o.`ComboGroupId`
INNER JOIN `TblItem` i ON i.`ItemId` = g.`ComboItemId` WHERE o.`PortionId` = @Id
LIMIT 1;", new { Id = removedId }, transaction);

            if (usedBy != null)
            {
                // The name is read from the stored row, because a removed portion is not in the
                // submitted list.
                var name = await cn.ExecuteScalarAsync<string>(
                    "SELECT `Name` FROM `TblMenuItemPortion` WHERE `Id` = @Id;", new { Id = removedId }, transaction);
                throw new InvalidOperationException($"Portion '{name}' is used by {usedBy}, so it cannot be removed. Make it inactive instead.");
            }

            await cn.ExecuteAsync("DELETE FROM `TblMenuItemPortion` WHERE `Id` = @Id;", new { Id = removedId }, transaction);
        }

        foreach (var portion in portions)
        {
            // The INSERT binds @ItemId from the portion, so the owning item has to be set before
            // the write.
            portion.ItemId = itemId;

            if (portion.Id > 0)
            {
                // Dapper fills every @parameter from the portion's properties with the same names.
                await cn.ExecuteAsync(@"
UPDATE `TblMenuItemPortion` SET `Name` = @Name, `RegionalName` = @RegionalName, `Price` = @Price, `BarCode` = @BarCode,
    `SortOrder` = @SortOrder, `IsDefault` = @IsDefault, `IsActive` = @IsActive
WHERE `Id` = @Id;", portion, transaction);
                // The recipe and modifier links of an existing portion are deleted here and
                // re-inserted in full below. Line numbers and sort orders are rebuilt on every
                // save.
                await cn.ExecuteAsync("DELETE FROM `TblMenuItemRecipe` WHERE `PortionId` = @Id;", new { Id = portion.Id }, transaction);
                await cn.ExecuteAsync("DELETE FROM `TblMenuItemPortionModifierGroup` WHERE `PortionId` = @Id;", new { Id = portion.Id }, transaction);
            }
            else
            {
                // LAST_INSERT_ID is read on the same connection right after the insert. The new Id
                // is written back so the recipe lines and links below can point to it.
                portion.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblMenuItemPortion` (`ItemId`, `Name`, `RegionalName`, `Price`, `BarCode`, `SortOrder`, `IsDefault`, `IsActive`)
VALUES (@ItemId, @Name, @RegionalName, @Price, @BarCode, @SortOrder, @IsDefault, @IsActive);
SELECT LAST_INSERT_ID();", portion, transaction);
            }

            // Line numbers follow list order, starting at 1.
            var lineNo = 1;
            foreach (var line in portion.Recipe)
            {
                line.PortionId = portion.Id;
                line.LineNo = lineNo++;
            }

            // When given a list, Dapper runs the INSERT once for each element. An empty recipe
            // skips the call.
            if (portion.Recipe.Any())
                await cn.ExecuteAsync(@"
INSERT INTO `TblMenuItemRecipe` (`PortionId`, `LineNo`, `IngredientItemId`, `UnitId`, `Qty`)
VALUES (@PortionId, @LineNo, @IngredientItemId, @UnitId, @Qty);", portion.Recipe, transaction);

            // Link order follows the list after duplicates were removed in
            // ValidateModifierGroupsAsync.
            var sort = 1;
            foreach (var link in portion.ModifierGroups)
            {
                link.PortionId = portion.Id;
                link.SortOrder = sort++;
            }

            if (portion.ModifierGroups.Any())
                await cn.ExecuteAsync(@"
INSERT INTO `TblMenuItemPortionModifierGroup` (`PortionId`, `GroupId`, `SortOrder`)
VALUES (@PortionId, @GroupId, @SortOrder);", portion.ModifierGroups, transaction);
        }
    }

    private static async Task ValidateRecipesAsync(IDbConnection cn, IDbTransaction transaction, int itemId, List<MenuItemPortion> portions)
    {
        // Each line is paired with its portion so errors can name the portion. With no lines at
        // all, no queries run.
        var lines = portions.SelectMany(p => p.Recipe.Select(l => (Portion: p, Line: l))).ToList();
        if (!lines.Any())
            return;

        // Two queries cover all distinct ingredients instead of one per line. Dapper expands IN
        // @Ids into the array's values.
        var ids = lines.Select(x => x.Line.IngredientItemId).Distinct().ToArray();
        var items = (await cn.QueryAsync<(int ItemId, int TypeId, string ItemName)>(
            "SELECT `ItemId`, `TypeId`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;", new { Ids = ids }, transaction))
            .ToDictionary(x => x.ItemId);
        var units = (await cn.QueryAsync<(int ItemId, int UnitId)>(
            "SELECT `ItemId`, `UnitId` FROM `TblItemUnit` WHERE `ItemId` IN @Ids;", new { Ids = ids }, transaction))
            .ToHashSet();

        foreach (var (portion, line) in lines)
        {
            if (!items.TryGetValue(line.IngredientItemId, out var ingredient))
                throw new InvalidOperationException($"Portion '{portion.Name}': an ingredient no longer exists.");

            // Only the item being saved is checked here. Deeper cycles through assembly items are
            // not looked for.
            if (ingredient.ItemId == itemId)
                throw new InvalidOperationException($"Portion '{portion.Name}': a menu item cannot be its own ingredient.");

            // Only Inventory and Assembly items can be ingredients, so menu items and combos are
            // rejected.
            if (ingredient.TypeId is not ((int)ItemTypes.Inventory or (int)ItemTypes.Assembly))
                throw new InvalidOperationException($"Portion '{portion.Name}': '{ingredient.ItemName}' is not an inventory or assembly item, so it cannot be a recipe ingredient.");

            if (line.Qty <= 0)
                throw new InvalidOperationException($"Portion '{portion.Name}': enter a quantity for '{ingredient.ItemName}'.");

            // The pair has to be a row in TblItemUnit for that ingredient.
            if (!units.Contains((line.IngredientItemId, line.UnitId)))
                throw new InvalidOperationException($"Portion '{portion.Name}': the unit chosen for '{ingredient.ItemName}' is not one of its units.");
        }

        // one row per ingredient per portion keeps stock accurate
        foreach (var portion in portions)
        {
            // The grouping is by ingredient only, so the same ingredient twice with different
            // units is still rejected. The same ingredient in two different portions is allowed.
            // The items lookup cannot miss, because the first loop already threw for any unknown
            // ingredient.
            var repeated = portion.Recipe.GroupBy(l => l.IngredientItemId).FirstOrDefault(g => g.Count() > 1);
            if (repeated != null)
                throw new InvalidOperationException($"Portion '{portion.Name}': '{items[repeated.Key].ItemName}' is in the recipe twice. Enter it once with the total quantity.");
        }
    }

    private static async Task ValidateModifierGroupsAsync(IDbConnection cn, IDbTransaction transaction, List<MenuItemPortion> portions)
    {
        // Repeated GroupIds are dropped without an error, keeping the first one. This replaces
        // each portion's list on the model. Example: [5, 7, 5] becomes [5, 7].
        foreach (var portion in portions)
            portion.ModifierGroups = portion.ModifierGroups.GroupBy(g => g.GroupId).Select(g => g.First()).ToList();

        // When no portion links any group, no query runs.
        var ids = portions.SelectMany(p => p.ModifierGroups.Select(g => g.GroupId)).Distinct().ToArray();
        if (ids.Length == 0)
            return;

        var found = (await cn.QueryAsync<int>(
            "SELECT `Id` FROM `TblModifierGroup` WHERE `Id` IN @Ids;", new { Ids = ids }, transaction)).ToHashSet();
        if (ids.Any(id => !found.Contains(id)))
            throw new InvalidOperationException("One of the selected modifier groups no longer exists.");
    }

    private static async Task<List<MenuItemPortion>> LoadPortionsAsync(IDbConnection cn, int itemId)
    {
        // Portions come back ordered by SortOrder, with Id breaking ties.
        var portions = (await cn.QueryAsync<MenuItemPortion>(
            "SELECT * FROM `TblMenuItemPortion` WHERE `ItemId` = @ItemId ORDER BY `SortOrder`, `Id`;",
            new { ItemId = itemId })).ToList();
        if (!portions.Any())
            return portions;

        var portionIds = portions.Select(p => p.Id).ToArray();
        // The inner joins drop lines whose ingredient or unit row no longer exists. The left join
        // on TblItemUnit means a missing item-unit row gives Pack 1 instead of losing the line.
        var lines = (await cn.QueryAsync<MenuItemRecipeLine>(@"
SELECT r.*, i.`ItemCode` AS IngredientCode, i.`ItemName` AS IngredientName, i.`TypeId` AS IngredientTypeId,
       u.`Code` AS UnitCode, COALESCE(iu.`Pack`, 1) AS Pack
FROM `TblMenuItemRecipe` r
INNER JOIN `TblItem` i ON i.`ItemId` = r.`IngredientItemId`
INNER JOIN `TblUnits` u ON u.`Id` = r.`UnitId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = r.`IngredientItemId` AND iu.`UnitId` = r.`UnitId`
WHERE r.`PortionId` IN @Ids
ORDER BY r.`PortionId`, r.`LineNo`;", new { Ids = portionIds })).ToList();

        // The average cost is fetched once per distinct ingredient, not once per line, with no
        // transaction. Every line using that ingredient gets the same UnitCost.
        var costs = new Dictionary<int, decimal>();
        foreach (var ingredientId in lines.Select(l => l.IngredientItemId).Distinct())
            costs[ingredientId] = await StockPostingHelper.GetAverageUnitCostAsync(cn, null, ingredientId);
        foreach (var line in lines)
            line.UnitCost = costs[line.IngredientItemId];

        var links = (await cn.QueryAsync<PortionModifierGroup>(@"
SELECT l.*, g.`Name` AS GroupName
FROM `TblMenuItemPortionModifierGroup` l
INNER JOIN `TblModifierGroup` g ON g.`Id` = l.`GroupId`
WHERE l.`PortionId` IN @Ids
ORDER BY l.`PortionId`, l.`SortOrder`;", new { Ids = portionIds })).ToList();

        // Lines and links are spread across portions in memory. Filtering keeps the query's LineNo
        // and SortOrder order. RecipeCost is the sum of the lines' LineCost.
        foreach (var portion in portions)
        {
            portion.Recipe = lines.Where(l => l.PortionId == portion.Id).ToList();
            portion.RecipeCost = portion.Recipe.Sum(l => l.LineCost);
            portion.ModifierGroups = links.Where(l => l.PortionId == portion.Id).ToList();
        }

        return portions;
    }

    // ------------------------------------------------------------------ combos

    private static async Task SaveComboGroupsAsync(IDbConnection cn, IDbTransaction transaction, int comboItemId, List<ComboGroup> groups)
    {
        // Validation runs first. Besides checking, it trims group names and sets or clears each
        // option's PortionId and UnitId, and those values are what get saved.
        await ValidateComboGroupsAsync(cn, transaction, comboItemId, groups);

        var existingGroupIds = (await cn.QueryAsync<int>(
            "SELECT `Id` FROM `TblComboGroup` WHERE `ComboItemId` = @Id;", new { Id = comboItemId }, transaction)).ToHashSet();
        if (groups.Any(g => g.Id > 0 && !existingGroupIds.Contains(g.Id)))
            throw new InvalidOperationException("One of the choice groups does not belong to this combo.");

        // Unlike removed portions, removed groups are deleted without any usage check.
        foreach (var removedId in existingGroupIds.Where(id => groups.All(g => g.Id != id)))
            await cn.ExecuteAsync("DELETE FROM `TblComboGroup` WHERE `Id` = @Id;", new { Id = removedId }, transaction);

        var groupSort = 1;
        foreach (var group in groups)
        {
            group.ComboItemId = comboItemId;
            // Group sort order is always taken from list position. Any SortOrder sent in is
            // overwritten.
            group.SortOrder = groupSort++;

            if (group.Id > 0)
            {
                await cn.ExecuteAsync(@"
UPDATE `TblComboGroup` SET `Name` = @Name, `RegionalName` = @RegionalName, `MinSelect` = @MinSelect, `MaxSelect` = @MaxSelect,
    `AllowRepeat` = @AllowRepeat, `SortOrder` = @SortOrder
WHERE `Id` = @Id;", group, transaction);
            }
            else
            {
                group.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblComboGroup` (`ComboItemId`, `Name`, `RegionalName`, `MinSelect`, `MaxSelect`, `AllowRepeat`, `SortOrder`)
VALUES (@ComboItemId, @Name, @RegionalName, @MinSelect, @MaxSelect, @AllowRepeat, @SortOrder);
SELECT LAST_INSERT_ID();", group, transaction);
            }

            // This runs after the group Id is known. For a newly inserted group, the set is empty.
            var existingOptionIds = (await cn.QueryAsync<int>(
                "SELECT `Id` FROM `TblComboGroupOption` WHERE `ComboGroupId` = @Id;", new { Id = group.Id }, transaction)).ToHashSet();
            foreach (var removedId in existingOptionIds.Where(id => group.Options.All(o => o.Id != id)))
                await cn.ExecuteAsync("DELETE FROM `TblComboGroupOption` WHERE `Id` = @Id;", new { Id = removedId }, transaction);

            var optionSort = 1;
            foreach (var option in group.Options)
            {
                option.ComboGroupId = group.Id;
                option.SortOrder = optionSort++;

                // An option Id that is not among this group's stored options is inserted as a new
                // row, and its Id is replaced. It is not rejected. Example: Id 42 from another
                // group becomes a new row here.
                if (option.Id > 0 && existingOptionIds.Contains(option.Id))
                {
                    await cn.ExecuteAsync(@"
UPDATE `TblComboGroupOption` SET `ItemId` = @ItemId, `PortionId` = @PortionId, `UnitId` = @UnitId, `ExtraPrice` = @ExtraPrice,
    `IsDefault` = @IsDefault, `SortOrder` = @SortOrder
WHERE `Id` = @Id;", option, transaction);
                }
                else
                {
                    option.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblComboGroupOption` (`ComboGroupId`, `ItemId`, `PortionId`, `UnitId`, `ExtraPrice`, `IsDefault`, `SortOrder`)
VALUES (@ComboGroupId, @ItemId, @PortionId, @UnitId, @ExtraPrice, @IsDefault, @SortOrder);
SELECT LAST_INSERT_ID();", option, transaction);
                }
            }
        }
    }

    private static async Task ValidateComboGroupsAsync(IDbConnection cn, IDbTransaction transaction, int comboItemId, List<ComboGroup> groups)
    {
        // An empty list is rejected here. A null list never gets this far, because SaveAsync only
        // calls the save when the list is not null.
        if (groups.Count == 0)
            throw new InvalidOperationException("A combo needs at least one choice group.");

        foreach (var group in groups)
        {
            group.Name = group.Name?.Trim() ?? string.Empty;
            group.RegionalName = string.IsNullOrWhiteSpace(group.RegionalName) ? null : group.RegionalName.Trim();
            if (group.Name.Length == 0)
                throw new InvalidOperationException("Every choice group needs a name.");
            if (group.MinSelect < 0 || group.MaxSelect < 0)
                throw new InvalidOperationException($"Group '{group.Name}': picks cannot be negative.");
            // A MaxSelect of 0 skips the upper-bound checks here and on defaults below. Example:
            // Min 3 with Max 2 throws; Min 3 with Max 0 passes.
            if (group.MaxSelect > 0 && group.MinSelect > group.MaxSelect)
                throw new InvalidOperationException($"Group '{group.Name}': minimum picks cannot be more than maximum picks.");
            if (group.Options.Count == 0)
                throw new InvalidOperationException($"Group '{group.Name}' has no options.");
            // Example: Min 3 with two options throws when AllowRepeat is false and passes when it
            // is true.
            if (!group.AllowRepeat && group.MinSelect > group.Options.Count)
                throw new InvalidOperationException($"Group '{group.Name}' needs {group.MinSelect} different picks but has only {group.Options.Count} options.");
            if (group.Options.Any(o => o.ExtraPrice < 0))
                throw new InvalidOperationException($"Group '{group.Name}': an extra charge cannot be negative.");

            var defaultCount = group.Options.Count(o => o.IsDefault);
            // With MaxSelect 2, three options marked default are rejected. With MaxSelect 0, any
            // number of defaults passes.
            if (group.MaxSelect > 0 && defaultCount > group.MaxSelect)
                throw new InvalidOperationException($"Group '{group.Name}' has more default picks than it allows.");
        }

        // Group names must be unique within the combo, ignoring case, after the trimming above.
        var repeated = groups.GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
        if (repeated != null)
            throw new InvalidOperationException($"Choice group '{repeated.Key}' is entered twice.");

        var options = groups.SelectMany(g => g.Options.Select(o => (Group: g, Option: o))).ToList();
        // Every group already has at least one option, so the array is never empty when these
        // queries run.
        var ids = options.Select(x => x.Option.ItemId).Distinct().ToArray();
        var items = (await cn.QueryAsync<(int ItemId, int TypeId, string ItemName, int DefUnitSale)>(
            "SELECT `ItemId`, `TypeId`, `ItemName`, `DefUnitSale` FROM `TblItem` WHERE `ItemId` IN @Ids;",
            new { Ids = ids }, transaction)).ToDictionary(x => x.ItemId);
        var units = (await cn.QueryAsync<(int ItemId, int UnitId)>(
            "SELECT `ItemId`, `UnitId` FROM `TblItemUnit` WHERE `ItemId` IN @Ids;", new { Ids = ids }, transaction))
            .ToHashSet();
        // The (Id, ItemId) pairs let a portion be checked against the exact menu item it belongs
        // to.
        var portions = (await cn.QueryAsync<(int Id, int ItemId)>(
            "SELECT `Id`, `ItemId` FROM `TblMenuItemPortion` WHERE `ItemId` IN @Ids;", new { Ids = ids }, transaction))
            .ToHashSet();

        foreach (var (group, option) in options)
        {
            if (!items.TryGetValue(option.ItemId, out var picked))
                throw new InvalidOperationException($"Group '{group.Name}': an option item no longer exists.");

            if (picked.ItemId == comboItemId)
                throw new InvalidOperationException($"Group '{group.Name}': a combo cannot contain itself.");

            switch (picked.TypeId)
            {
                // Stock items never carry a portion. A missing unit falls back to the item's
                // DefUnitSale, which makes UnitId non-null before .Value is read.
                case (int)ItemTypes.Inventory or (int)ItemTypes.Assembly:
                    option.PortionId = null;
                    option.UnitId ??= picked.DefUnitSale;
                    if (!units.Contains((option.ItemId, option.UnitId.Value)))
                        throw new InvalidOperationException($"Group '{group.Name}': the unit chosen for '{picked.ItemName}' is not one of its units.");
                    break;
                // Menu items never carry a unit. The portion has to be positive and belong to this
                // same item, or the option is rejected.
                case (int)ItemTypes.MenuItem:
                    option.UnitId = null;
                    if (option.PortionId is > 0 && portions.Contains((option.PortionId.Value, option.ItemId)))
                        break;
                    throw new InvalidOperationException($"Group '{group.Name}': choose a portion of '{picked.ItemName}'.");
                // Every other type reaches this branch, including combos, so a combo can never be
                // an option of another combo.
                default:
                    throw new InvalidOperationException($"Group '{group.Name}': '{picked.ItemName}' cannot be a combo option. Use inventory, assembly or menu items.");
            }
        }

        foreach (var group in groups)
        {
            // The key uses the PortionId and UnitId set above. The same item with a different
            // portion or unit is allowed, for example Regular and Large of one burger. The exact
            // same choice twice is rejected.
            var duplicate = group.Options.GroupBy(o => (o.ItemId, o.PortionId, o.UnitId)).FirstOrDefault(x => x.Count() > 1);
            if (duplicate != null)
                throw new InvalidOperationException($"Group '{group.Name}': '{items[duplicate.Key.ItemId].ItemName}' is listed twice.");
        }
    }

    private static async Task<List<ComboGroup>> LoadComboGroupsAsync(IDbConnection cn, int comboItemId)
    {
        // Groups come back ordered by SortOrder, with Id breaking ties. No transaction is used.
        var groups = (await cn.QueryAsync<ComboGroup>(
            "SELECT * FROM `TblComboGroup` WHERE `ComboItemId` = @Id ORDER BY `SortOrder`, `Id`;",
            new { Id = comboItemId })).ToList();
        if (!groups.Any())
            return groups;

        // The portion and unit joins are left joins, because each option sets only one of them.
        // The inner join on TblItem drops options whose item has been deleted.
        var options = (await cn.QueryAsync<ComboGroupOption>(@"
SELECT o.*, i.`ItemCode`, i.`ItemName`, i.`TypeId` AS ItemTypeId, p.`Name` AS PortionName, u.`Code` AS UnitCode
FROM `TblComboGroupOption` o
INNER JOIN `TblItem` i ON i.`ItemId` = o.`ItemId`
LEFT JOIN `TblMenuItemPortion` p ON p.`Id` = o.`PortionId`
LEFT JOIN `TblUnits` u ON u.`Id` = o.`UnitId`
WHERE o.`ComboGroupId` IN @Ids
ORDER BY o.`ComboGroupId`, o.`SortOrder`;", new { Ids = groups.Select(g => g.Id).ToArray() })).ToList();

        // Options are spread across groups in memory and keep their SortOrder order.
        foreach (var group in groups)
            group.Options = options.Where(o => o.ComboGroupId == group.Id).ToList();

        return groups;
    }
}
