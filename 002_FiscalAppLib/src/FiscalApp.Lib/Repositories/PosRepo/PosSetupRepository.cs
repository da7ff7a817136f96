/*
 * Reads and writes the POS setup data: POS groups, payment types, reasons, the single settings
 * row, modifier groups with their options, the portion lookup, and the POS fields of items. Most
 * methods assign the inherited `SqlQuery` field and pass it to `RepoBase` helpers, so every query
 * overwrites that shared instance state. The modifier-group save instead opens its own connection
 * and transaction, and validates options against the database inside it. Saves trim names, turn
 * blank optional text into null and reject duplicate names. A positive `Id` means update; any
 * other value means insert, returning `LAST_INSERT_ID()`.
 */
using System.Data;

using Dapper;

using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>
    /// Everything the POS settings screen and the items page use. Modifier groups walk the header + <c>Option</c> pair; the
    /// options of all groups are loaded in one round trip.
    /// </summary>
    public partial class PosSetupRepository : RepoBase, IPosSetupRepository
    {
        /// <summary>
        /// The tenant context is only passed on to `RepoBase`.
        /// </summary>
        public PosSetupRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Null, empty or whitespace-only text becomes null; anything else is trimmed, so "  Extra
        /// " becomes "Extra".
        /// </summary>
        private static string? Clean(string? text)
            => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        // ---- POS Groups -------------------------------------------------------------------------

        public async Task<IEnumerable<PosGroup>> GetPosGroupsAsync()
        {
            // `ItemCount` comes from a subquery counting the items that point at each group.
            SqlQuery = @"
SELECT g.*, (SELECT COUNT(*) FROM `TblItem` i WHERE i.`PosGroupId` = g.`Id`) AS ItemCount
FROM `TblPosGroup` g
ORDER BY g.`SortOrder`, g.`Name`;";
            return await GetDataListAsync<PosGroup>(SqlQuery);
        }

        /// <summary>
        /// The duplicate check and the write run as separate calls, with no transaction around
        /// them.
        /// </summary>
        public async Task<int> SavePosGroupAsync(PosGroup model)
        {
            model.Name = model.Name?.Trim() ?? string.Empty;
            model.RegionalName = Clean(model.RegionalName);
            if (string.IsNullOrEmpty(model.Name))
                throw new InvalidOperationException("Name is required.");

            // Names must match exactly to conflict, and the group's own row is excluded by `Id`.
            SqlQuery = "SELECT COUNT(*) FROM `TblPosGroup` WHERE `Name` = @Name AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.Id }) > 0)
                throw new InvalidOperationException($"A POS Group named '{model.Name}' already exists.");

            if (model.Id > 0)
            {
                SqlQuery = @"UPDATE `TblPosGroup` SET `Name` = @Name, `RegionalName` = @RegionalName,
    `SortOrder` = @SortOrder, `IsActive` = @IsActive WHERE `Id` = @Id;";
                // On update the incoming id is returned whether or not a row matched.
                await ExecuteAsync(SqlQuery, model);
                return model.Id;
            }

            SqlQuery = @"
INSERT INTO `TblPosGroup` (`Name`, `RegionalName`, `SortOrder`, `IsActive`) VALUES (@Name, @RegionalName, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();";
            // On insert the new id is returned but not written into `model.Id`.
            return await ExecuteScalarAsync<int>(SqlQuery, model);
        }

        public async Task DeletePosGroupAsync(int id)
        {
            // Any item still in the group blocks the delete, and the message reports how many.
            SqlQuery = "SELECT COUNT(*) FROM `TblItem` WHERE `PosGroupId` = @Id;";
            var inUse = await ExecuteScalarAsync<int>(SqlQuery, new { Id = id });
            if (inUse > 0)
                throw new InvalidOperationException($"This POS Group is used by {inUse} item(s). Move them to another group or make it inactive.");

            SqlQuery = "DELETE FROM `TblPosGroup` WHERE `Id` = @Id;";
            // Deleting an unknown id just affects no rows and raises no error.
            await ExecuteAsync(SqlQuery, new { Id = id });
        }

        // ---- Payment types ------------------------------------------------------------------------

        public async Task<IEnumerable<PosTender>> GetTendersAsync()
        {
            // The left join keeps payment types that have no account, with a null `AccountName`.
            SqlQuery = @"
SELECT t.*, a.`AccName` AS AccountName
FROM `TblPosTender` t
LEFT JOIN `TblAccount` a ON a.`Id` = t.`AccId`
ORDER BY t.`SortOrder`, t.`Name`;";
            return await GetDataListAsync<PosTender>(SqlQuery);
        }

        public async Task<int> SaveTenderAsync(PosTender model)
        {
            model.Name = model.Name?.Trim() ?? string.Empty;
            model.RegionalName = Clean(model.RegionalName);
            if (string.IsNullOrEmpty(model.Name))
                throw new InvalidOperationException("Name is required.");
            if (!Enum.IsDefined(model.TenderType))
                throw new InvalidOperationException("Choose the payment type.");
            // A zero or negative account id becomes null; a null `AccId` does not match `is <= 0`
            // and stays null.
            if (model.AccId is <= 0)
                model.AccId = null;
            // Only cash may be saved without an account, and this check runs after non-positive
            // ids have been turned into null.
            if (model.TenderType != PosTenderType.Cash && model.AccId == null)
                throw new InvalidOperationException("Choose the account card / wallet payments are posted to (e.g. a card clearing account).");

            SqlQuery = "SELECT COUNT(*) FROM `TblPosTender` WHERE `Name` = @Name AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.Id }) > 0)
                throw new InvalidOperationException($"A payment type named '{model.Name}' already exists.");

            // `TenderType` is passed as an int, and only these fields are written.
            var values = new
            {
                model.Id,
                model.Name,
                model.RegionalName,
                TenderType = (int)model.TenderType,
                model.AccId,
                model.OpensDrawer,
                model.SortOrder,
                model.IsActive
            };

            if (model.Id > 0)
            {
                SqlQuery = @"
UPDATE `TblPosTender` SET `Name` = @Name, `RegionalName` = @RegionalName, `TenderType` = @TenderType, `AccId` = @AccId,
    `OpensDrawer` = @OpensDrawer, `SortOrder` = @SortOrder, `IsActive` = @IsActive
WHERE `Id` = @Id;";
                await ExecuteAsync(SqlQuery, values);
                return model.Id;
            }

            SqlQuery = @"
INSERT INTO `TblPosTender` (`Name`, `RegionalName`, `TenderType`, `AccId`, `OpensDrawer`, `SortOrder`, `IsActive`)
VALUES (@Name, @RegionalName, @TenderType, @AccId, @OpensDrawer, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();";
            return await ExecuteScalarAsync<int>(SqlQuery, values);
        }

        public async Task DeleteTenderAsync(int id)
        {
            try
            {
                SqlQuery = "DELETE FROM `TblPosTender` WHERE `Id` = @Id;";
                await ExecuteAsync(SqlQuery, new { Id = id });
            }
            catch (Exception ex) when (ex.Message.Contains("foreign key", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This payment type has been used, so it cannot be deleted. Make it inactive instead.");
            }
        }

        // ---- Reasons ---------------------------------------------------------------------------------

        public async Task<IEnumerable<PosReason>> GetReasonsAsync()
        {
            // Reasons are listed grouped by type, then alphabetically by text.
            SqlQuery = "SELECT * FROM `TblPosReason` ORDER BY `ReasonType`, `Text`;";
            return await GetDataListAsync<PosReason>(SqlQuery);
        }

        public async Task<int> SaveReasonAsync(PosReason model)
        {
            model.Text = model.Text?.Trim() ?? string.Empty;
            model.RegionalText = Clean(model.RegionalText);
            if (string.IsNullOrEmpty(model.Text))
                throw new InvalidOperationException("Reason text is required.");
            if (!Enum.IsDefined(model.ReasonType))
                throw new InvalidOperationException("Choose what the reason is for.");

            var values = new
            {
                model.Id,
                ReasonType = (int)model.ReasonType,
                model.Text,
                model.RegionalText,
                model.IsActive
            };

            if (model.Id > 0)
            {
                SqlQuery = @"UPDATE `TblPosReason` SET `ReasonType` = @ReasonType, `Text` = @Text,
    `RegionalText` = @RegionalText, `IsActive` = @IsActive WHERE `Id` = @Id;";
                await ExecuteAsync(SqlQuery, values);
                return model.Id;
            }

            SqlQuery = @"INSERT INTO `TblPosReason` (`ReasonType`, `Text`, `RegionalText`, `IsActive`)
VALUES (@ReasonType, @Text, @RegionalText, @IsActive);
SELECT LAST_INSERT_ID();";
            return await ExecuteScalarAsync<int>(SqlQuery, values);
        }

        public async Task DeleteReasonAsync(int id)
        {
            // The row is deleted without checking whether anything uses the reason.
            SqlQuery = "DELETE FROM `TblPosReason` WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, new { Id = id });
        }

        // ---- Settings ---------------------------------------------------------------------------

        public async Task<PosSetting> GetSettingAsync()
        {
            // Settings live in the row with `Id` 1; if it does not exist yet, a fresh `PosSetting`
            // with default values is returned.
            SqlQuery = @"
SELECT s.*, c.`ClientName` AS WalkInCustomerName
FROM `TblPosSetting` s
LEFT JOIN `TblClient` c ON c.`Id` = s.`WalkInCustomerId`
WHERE s.`Id` = 1;";
            return await GetDataSingleAsync<PosSetting>(SqlQuery) ?? new PosSetting();
        }

        public async Task SaveSettingAsync(PosSetting model)
        {
            // The tips account is only checked when tips are switched on - a merchant that does not use them leaves it blank.
            if (model.EnableTips && FromId(model.AccIdTipsPayable) == null)
                throw new InvalidOperationException("Choose the tips payable account, or switch tips off.");
            // The rounding step is checked only while cash rounding is on.
            if (model.EnableCashRounding && model.CashRoundingStep <= 0)
                throw new InvalidOperationException("Enter the cash rounding step, e.g. 0.05.");
            if (model.VarianceApprovalLimit < 0)
                throw new InvalidOperationException("The variance approval limit cannot be negative.");
            // Both ends of these ranges are allowed, so 1 and 20 attempts are valid.
            if (model.PinLockAttempts is < 1 or > 20)
                throw new InvalidOperationException("Wrong PIN attempts must be between 1 and 20.");
            if (model.PinLockMinutes is < 1 or > 1440)
                throw new InvalidOperationException("PIN lock minutes must be between 1 and 1440.");
            if (model.BusinessDayStartHour is < 0 or > 23)
                throw new InvalidOperationException("Business day start hour must be 0 to 23.");

            // `FromId` turns null or non-positive ids into null, so the existence check runs only
            // for a real customer id.
            if (FromId(model.WalkInCustomerId) is int walkIn)
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblClient` WHERE `Id` = @Id;";
                if (await ExecuteScalarAsync<int>(SqlQuery, new { Id = walkIn }) == 0)
                    throw new InvalidOperationException("The selected walk-in customer does not exist.");
            }

            // The first save inserts row 1; later saves hit the duplicate key and overwrite every
            // listed column with the new values.
            SqlQuery = @"
INSERT INTO `TblPosSetting` (`Id`, `AllowMenuItemsOnInvoice`, `WalkInCustomerId`, `EnableTips`, `AccIdTipsPayable`, `AccIdCash`,
    `AccIdShiftTransfer`, `AccIdCashDifference`, `VarianceApprovalLimit`, `EnableCashRounding`, `CashRoundingStep`,
    `PinLockAttempts`, `PinLockMinutes`, `BusinessDayStartHour`)
VALUES (1, @AllowMenuItemsOnInvoice, @WalkInCustomerId, @EnableTips, @AccIdTipsPayable, @AccIdCash,
    @AccIdShiftTransfer, @AccIdCashDifference, @VarianceApprovalLimit, @EnableCashRounding, @CashRoundingStep,
    @PinLockAttempts, @PinLockMinutes, @BusinessDayStartHour)
ON DUPLICATE KEY UPDATE
    `AllowMenuItemsOnInvoice` = VALUES(`AllowMenuItemsOnInvoice`), `WalkInCustomerId` = VALUES(`WalkInCustomerId`),
    `EnableTips` = VALUES(`EnableTips`), `AccIdTipsPayable` = VALUES(`AccIdTipsPayable`), `AccIdCash` = VALUES(`AccIdCash`),
    `AccIdShiftTransfer` = VALUES(`AccIdShiftTransfer`), `AccIdCashDifference` = VALUES(`AccIdCashDifference`),
    `VarianceApprovalLimit` = VALUES(`VarianceApprovalLimit`), `EnableCashRounding` = VALUES(`EnableCashRounding`),
    `CashRoundingStep` = VALUES(`CashRoundingStep`), `PinLockAttempts` = VALUES(`PinLockAttempts`),
    `PinLockMinutes` = VALUES(`PinLockMinutes`), `BusinessDayStartHour` = VALUES(`BusinessDayStartHour`);";
            // Account and customer ids go through `FromId`, so an unset value of 0 is stored as
            // NULL.
            await ExecuteAsync(SqlQuery, new
            {
                model.AllowMenuItemsOnInvoice,
                WalkInCustomerId = FromId(model.WalkInCustomerId),
                model.EnableTips,
                AccIdTipsPayable = FromId(model.AccIdTipsPayable),
                AccIdCash = FromId(model.AccIdCash),
                AccIdShiftTransfer = FromId(model.AccIdShiftTransfer),
                AccIdCashDifference = FromId(model.AccIdCashDifference),
                model.VarianceApprovalLimit,
                model.EnableCashRounding,
                model.CashRoundingStep,
                model.PinLockAttempts,
                model.PinLockMinutes,
                model.BusinessDayStartHour
            });
        }

        // ---- Modifier groups ------------------------------------------------------------------------

        public async Task<IEnumerable<ModifierGroup>> GetModifierGroupsAsync()
        {
            SqlQuery = @"
SELECT g.*, (SELECT COUNT(*) FROM `TblMenuItemPortionModifierGroup` l WHERE l.`GroupId` = g.`Id`) AS PortionCount
FROM `TblModifierGroup` g
ORDER BY g.`Name`;";
            var groups = (await GetDataListAsync<ModifierGroup>(SqlQuery)).ToList();
            // With no groups, the method returns early and the options query with an empty id list
            // is never run.
            if (!groups.Any())
                return groups;

            // Options for all groups come back in one query and are split per group in memory,
            // keeping the query's `GroupId`, `SortOrder` order.
            var options = await LoadOptionsAsync(groups.Select(g => g.Id).ToArray());
            foreach (var g in groups)
                g.Options = [.. options.Where(o => o.GroupId == g.Id)];
            return groups;
        }

        public async Task<ModifierGroup?> GetModifierGroupAsync(int id)
        {
            SqlQuery = "SELECT * FROM `TblModifierGroup` WHERE `Id` = @Id;";
            // An unknown id returns null without loading any options.
            if (await GetDataSingleAsync<ModifierGroup>(SqlQuery, new { Id = id }) is not ModifierGroup group)
                return null;

            group.Options = await LoadOptionsAsync([id]);
            return group;
        }

        /// <summary>
        /// The left joins keep note options that have no item. `COALESCE` makes `PortionPrice` and
        /// `TaxId` 0 when the portion or item is missing.
        /// </summary>
        private async Task<List<ModifierGroupOption>> LoadOptionsAsync(int[] groupIds)
        {
            SqlQuery = @"
SELECT o.*, i.`ItemName` AS MenuItemName, p.`Name` AS PortionName, COALESCE(p.`Price`, 0) AS PortionPrice, COALESCE(i.`DefSalesTaxId`, 0) AS TaxId,
       r.`ItemName` AS ReplacesIngredientName
FROM `TblModifierGroupOption` o
LEFT JOIN `TblItem` i ON i.`ItemId` = o.`MenuItemId`
LEFT JOIN `TblMenuItemPortion` p ON p.`Id` = o.`PortionId`
LEFT JOIN `TblItem` r ON r.`ItemId` = o.`ReplacesIngredientItemId`
WHERE o.`GroupId` IN @Ids
ORDER BY o.`GroupId`, o.`SortOrder`;";
            return [.. await GetDataListAsync<ModifierGroupOption>(SqlQuery, new { Ids = groupIds })];
        }

        public async Task<int> SaveModifierGroupAsync(ModifierGroup model)
        {
            model.Name = model.Name?.Trim() ?? string.Empty;
            model.RegionalName = Clean(model.RegionalName);
            if (string.IsNullOrEmpty(model.Name))
                throw new InvalidOperationException("Name is required.");
            if (model.MinSelect < 0 || model.MaxSelect < 0)
                throw new InvalidOperationException("Picks cannot be negative.");
            // The maximum-pick checks run only when `MaxSelect` is above zero, so 0 sets no upper
            // bound here.
            if (model.MaxSelect > 0 && model.MinSelect > model.MaxSelect)
                throw new InvalidOperationException("Minimum picks cannot be more than maximum picks.");
            if (model.Options.Count == 0)
                throw new InvalidOperationException("Add at least one option.");
            // For example, a minimum of 3 picks with only 2 options is rejected.
            if (model.MinSelect > model.Options.Count)
                throw new InvalidOperationException($"The group needs {model.MinSelect} picks but has only {model.Options.Count} options.");
            // Counts the options flagged as default against the maximum, again only when a maximum
            // is set.
            if (model.MaxSelect > 0 && model.Options.Count(o => o.IsDefault) > model.MaxSelect)
                throw new InvalidOperationException("There are more default options than the group allows.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblModifierGroup` WHERE `Name` = @Name AND `Id` <> @Id;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.Id }, transaction) > 0)
                    throw new InvalidOperationException($"A modifier group named '{model.Name}' already exists.");

                // Validation runs inside the transaction and normalises the options in place, so
                // the writes below use the cleaned values.
                await ValidateOptionsAsync(cn, transaction, model.Options);

                if (model.Id > 0)
                {
                    SqlQuery = @"
UPDATE `TblModifierGroup` SET `Name` = @Name, `RegionalName` = @RegionalName, `MinSelect` = @MinSelect,
    `MaxSelect` = @MaxSelect, `IsActive` = @IsActive
WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, model, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblModifierGroup` (`Name`, `RegionalName`, `MinSelect`, `MaxSelect`, `IsActive`)
VALUES (@Name, @RegionalName, @MinSelect, @MaxSelect, @IsActive);
SELECT LAST_INSERT_ID();";
                    model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, model, transaction);
                }

                // Options are replaced as a set: find which kept options already exist, drop the rest, then upsert.
                SqlQuery = "SELECT `Id` FROM `TblModifierGroupOption` WHERE `GroupId` = @Id;";
                // Ids of the options this group already has in the database; a new group has none.
                var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToHashSet();

                // Stored options whose id is not in the submitted list are deleted one by one.
                foreach (var removed in existingIds.Where(id => model.Options.All(o => o.Id != id)))
                    await cn.ExecuteAsync("DELETE FROM `TblModifierGroupOption` WHERE `Id` = @Id;", new { Id = removed }, transaction);

                // `SortOrder` follows list position, starting at 1.
                var sort = 1;
                foreach (var o in model.Options)
                {
                    o.GroupId = model.Id;
                    o.SortOrder = sort++;
                    var args = new
                    {
                        o.Id,
                        o.GroupId,
                        OptionType = (int)o.OptionType,
                        o.MenuItemId,
                        o.PortionId,
                        o.NoteText,
                        o.NoteTextRegional,
                        PriceMode = (int)o.PriceMode,
                        o.CustomPrice,
                        o.ReplacesIngredientItemId,
                        o.IsDefault,
                        o.SortOrder
                    };
                    // An id is updated only if it belongs to this group's stored options; any
                    // other id is inserted as a new row instead.
                    if (o.Id > 0 && existingIds.Contains(o.Id))
                    {
                        await cn.ExecuteAsync(@"
UPDATE `TblModifierGroupOption` SET `OptionType` = @OptionType, `MenuItemId` = @MenuItemId, `PortionId` = @PortionId,
    `NoteText` = @NoteText, `NoteTextRegional` = @NoteTextRegional, `PriceMode` = @PriceMode, `CustomPrice` = @CustomPrice,
    `ReplacesIngredientItemId` = @ReplacesIngredientItemId, `IsDefault` = @IsDefault, `SortOrder` = @SortOrder
WHERE `Id` = @Id;", args, transaction);
                    }
                    else
                    {
                        // The new option's generated id is not read back into the model.
                        await cn.ExecuteAsync(@"
INSERT INTO `TblModifierGroupOption` (`GroupId`, `OptionType`, `MenuItemId`, `PortionId`, `NoteText`, `NoteTextRegional`,
    `PriceMode`, `CustomPrice`, `ReplacesIngredientItemId`, `IsDefault`, `SortOrder`)
VALUES (@GroupId, @OptionType, @MenuItemId, @PortionId, @NoteText, @NoteTextRegional,
    @PriceMode, @CustomPrice, @ReplacesIngredientItemId, @IsDefault, @SortOrder);", args, transaction);
                    }
                }

                transaction.Commit();
                return model.Id;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The rethrown exception keeps the message but wraps the original, including
                // validation failures.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks and normalises each option in place: note options keep only their text, and item
        /// options must point at a portion of a menu item.
        /// </summary>
        private static async Task ValidateOptionsAsync(IDbConnection cn, IDbTransaction transaction, List<ModifierGroupOption> options)
        {
            foreach (var o in options)
            {
                if (!Enum.IsDefined(o.OptionType))
                    throw new InvalidOperationException("Choose the option type.");
                // An unknown price mode falls back to Flat instead of failing.
                if (!Enum.IsDefined(o.PriceMode))
                    o.PriceMode = ModifierPriceMode.Flat;
                o.NoteText = Clean(o.NoteText);
                o.NoteTextRegional = Clean(o.NoteTextRegional);
                // A zero or negative replaced-ingredient id means none.
                if (o.ReplacesIngredientItemId is <= 0)
                    o.ReplacesIngredientItemId = null;

                // Note options must have text after cleaning. Every item field is cleared and the
                // price is zeroed, so leftover values from the editor are not stored.
                if (o.OptionType == ModifierOptionType.Note)
                {
                    if (o.NoteText == null)
                        throw new InvalidOperationException("Enter the text of every note option (e.g. No sugar).");
                    o.MenuItemId = null;
                    o.PortionId = null;
                    o.ReplacesIngredientItemId = null;
                    o.PriceMode = ModifierPriceMode.Flat;
                    o.CustomPrice = 0;
                    continue;
                }

                // `is not > 0` is true for null as well as zero or negative ids.
                if (o.MenuItemId is not > 0 || o.PortionId is not > 0)
                    throw new InvalidOperationException("Choose the menu item (and portion) of every option.");
                if (o.CustomPrice < 0)
                    throw new InvalidOperationException("A custom price cannot be negative.");
                // A Flat option always stores a custom price of 0; other modes keep the entered
                // price.
                if (o.PriceMode == ModifierPriceMode.Flat)
                    o.CustomPrice = 0;
                o.NoteText = null;
                o.NoteTextRegional = null;

                // The portion must belong to the picked item, and that item must be a menu item.
                const string PortionCheckSql = @"
SELECT COUNT(*) FROM `TblMenuItemPortion` p INNER JOIN `TblItem` i ON i.`ItemId` = p.`ItemId`
WHERE p.`Id` = @PortionId AND p.`ItemId` = @MenuItemId AND i.`TypeId` = @MenuItemType;";
                // One query checks both that the portion belongs to the chosen item and that the
                // item has the portion-item type.
                if (await cn.ExecuteScalarAsync<int>(PortionCheckSql,
                        new { o.PortionId, o.MenuItemId, MenuItemType = (int)ItemType.Item_PortionItem }, transaction) == 0)
                    throw new InvalidOperationException("One of the options is not a portion of a menu item.");

                if (o.ReplacesIngredientItemId is int swapped)
                {
                    var typeId = await cn.ExecuteScalarAsync<int?>(
                        "SELECT `TypeId` FROM `TblItem` WHERE `ItemId` = @Id;", new { Id = swapped }, transaction);
                    // A missing item gives a null `TypeId`, which matches neither allowed type and
                    // is rejected too.
                    if (typeId is not ((int)ItemType.Item_Ingredient or (int)ItemType.Item_CompoundIngredient))
                        throw new InvalidOperationException("A replaced ingredient must be an inventory or assembly item.");
                }
            }

            // Two portion options for the same portion is a mistake, not a choice.
            if (options.Where(o => o.OptionType == ModifierOptionType.Item).GroupBy(o => o.PortionId).FirstOrDefault(g => g.Count() > 1) != null)
                throw new InvalidOperationException("The same menu item portion is listed twice.");
        }

        public async Task DeleteModifierGroupAsync(int id)
        {
            SqlQuery = "SELECT COUNT(*) FROM `TblMenuItemPortionModifierGroup` WHERE `GroupId` = @Id;";
            var linked = await ExecuteScalarAsync<int>(SqlQuery, new { Id = id });
            // Any portion linked to the group blocks the delete, and the message reports how many.
            if (linked > 0)
                throw new InvalidOperationException($"This modifier group is used by {linked} portion(s). Remove it from them first, or make it inactive.");

            SqlQuery = "DELETE FROM `TblModifierGroup` WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, new { Id = id });
        }

        // ---- Portion lookup (the modifier editor's "pick the item") ---------------------------------

        public async Task<IEnumerable<MenuItemPortionLookup>> GetPortionLookupAsync()
        {
            // Only active menu items and active portions are listed. `PortionCount` is each item's
            // number of active portions, repeated on every one of its rows.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, p.`Id` AS PortionId, p.`Name` AS PortionName, p.`Price`,
       (SELECT COUNT(*) FROM `TblMenuItemPortion` x WHERE x.`ItemId` = i.`ItemId` AND x.`IsActive` = 1) AS PortionCount
FROM `TblMenuItemPortion` p
INNER JOIN `TblItem` i ON i.`ItemId` = p.`ItemId`
WHERE i.`TypeId` = @MenuItemType AND i.`IsActive` = 1 AND p.`IsActive` = 1
ORDER BY i.`ItemName`, p.`SortOrder`;";
            return await GetDataListAsync<MenuItemPortionLookup>(SqlQuery, new { MenuItemType = (int)ItemType.Item_PortionItem });
        }

        // ---- Items page ------------------------------------------------------------------------------

        public async Task UpdateItemPosFieldsAsync(PosItemFields fields)
        {
            // A null or non-positive group id skips the existence check and is stored as NULL
            // below.
            if (fields.PosGroupId is > 0)
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblPosGroup` WHERE `Id` = @Id;";
                if (await ExecuteScalarAsync<int>(SqlQuery, new { Id = fields.PosGroupId }) == 0)
                    throw new InvalidOperationException("The selected POS Group does not exist.");
            }

            SqlQuery = @"
UPDATE `TblItem` SET `PosGroupId` = @PosGroupId, `PosDisplayName` = @PosDisplayName,
    `PosDisplayNameRegional` = @PosDisplayNameRegional, `PosImagePath` = @PosImagePath
WHERE `ItemId` = @ItemId;";
            // Display names are trimmed and cut to 60 characters, and the image path to 500; blank
            // values are stored as NULL.
            var affected = await ExecuteAsync(SqlQuery, new
            {
                fields.ItemId,
                PosGroupId = fields.PosGroupId is > 0 ? fields.PosGroupId : null,
                PosDisplayName = Clip(fields.PosDisplayName, 60),
                PosDisplayNameRegional = Clip(fields.PosDisplayNameRegional, 60),
                PosImagePath = Clip(fields.PosImagePath, 500)
            });
            // No updated row means no item has this `ItemId`.
            if (affected == 0)
                throw new InvalidOperationException("Item not found.");
        }

        // ---- Static mappings ---------------------------------------------------------------------------
        internal static int? FromId(int? value) => value is > 0 ? value : null;

        /// <summary>
        /// Blank text becomes null; otherwise the text is trimmed and cut to `max` characters, so "
        /// Latte grande  " with a maximum of 5 gives "Latte".
        /// </summary>
        internal static string? Clip(string? text, int max)
            => string.IsNullOrWhiteSpace(text) ? null : (text!.Trim().Length <= max ? text.Trim() : text.Trim()[..max]);
    }
}
