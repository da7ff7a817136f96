/*
 * Reads and writes POS screen menus: the menu row, its ordered categories, the catalogue items
 * placed in each category, per-menu price and hide overrides, and uploaded pictures, all through
 * connections from RepoBase. GetMenuAsync builds the tree with three queries and groups the items
 * under their categories in memory. SaveMenuAsync checks and normalises the whole tree first. It
 * then opens one transaction to check names, item types and picture ids, upsert the menu, replace
 * categories and items, and prune orphaned prices and pictures. Pictures are uploaded on their own
 * through AddImageAsync and are only referenced once a menu save points at their ids, so
 * DeleteUnusedImagesAsync spares pictures younger than a day.
 */
using Dapper;
using FiscalApp.Models.PosModels;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public class PosMenuRepository : RepoBase, IPosMenuRepository
    {
        /// <summary>
        /// Item type ids allowed on a menu, the same four values GetPriceRowsAsync names as
        /// assembly (2), inventory (3), menu item (5) and combo (6); SaveMenuAsync rejects any item
        /// of another type.
        /// </summary>
        private static readonly int[] SellableTypes = { 2, 3, 5, 6 };

        public PosMenuRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<PosMenu>> GetMenusAsync()
        {
            // One row per menu with three correlated counts; TerminalCount counts each terminal
            // once even when the menu fills more than one of its three slots, because the IN test
            // runs per terminal row.
            SqlQuery = @"
SELECT m.*,
    (SELECT COUNT(*) FROM `TblPosMenuCategory` c WHERE c.`MenuId` = m.`Id`) AS CategoryCount,
    (SELECT COUNT(*) FROM `TblPosMenuItem` mi INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId` WHERE c.`MenuId` = m.`Id`) AS ItemCount,
    (SELECT COUNT(*) FROM `TblPosTerminal` t WHERE m.`Id` IN (t.`QsMenuId`, t.`TsMenuId`, t.`DeliveryMenuId`)) AS TerminalCount
FROM `TblPosMenu` m
ORDER BY m.`Name`;";

            return await GetDataListAsync<PosMenu>(SqlQuery);
        }

        public async Task<PosMenu?> GetMenuAsync(int id)
        {
            SqlQuery = "SELECT * FROM `TblPosMenu` WHERE `Id` = @Id;";
            var menu = await GetDataSingleAsync<PosMenu>(SqlQuery, new { Id = id });
            // An unknown id returns null before any child query runs.
            if (menu == null) return null;

            SqlQuery = "SELECT * FROM `TblPosMenuCategory` WHERE `MenuId` = @Id ORDER BY `SortOrder`, `Id`;";
            // Categories come ordered by SortOrder, with Id breaking ties.
            menu.Categories = (await GetDataListAsync<PosMenuCategory>(SqlQuery, new { Id = id })).ToList();

            // Loads the items of every category of the menu in one query, joined to the catalogue
            // for display fields; the inner join to TblItem leaves out a menu item whose catalogue
            // row is gone.
            SqlQuery = @"
SELECT mi.*, i.`ItemCode`, i.`ItemName`, i.`TypeId` AS ItemTypeId, i.`PosDisplayName`, i.`PosDisplayNameRegional`,
       i.`PosImagePath`, i.`PosGroupId`, i.`BaseSellPrice`
FROM `TblPosMenuItem` mi
INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId`
INNER JOIN `TblItem` i ON i.`ItemId` = mi.`ItemId`
WHERE c.`MenuId` = @Id
ORDER BY mi.`CategoryId`, mi.`SortOrder`, mi.`Id`;";

            var items = (await GetDataListAsync<PosMenuItem>(SqlQuery, new { Id = id })).ToList();
            // Where keeps the query's CategoryId, SortOrder, Id ordering, so each category keeps
            // its item order; a category with no items gets an empty list.
            foreach (var category in menu.Categories)
                category.Items = items.Where(x => x.CategoryId == category.Id).ToList();

            return menu;
        }

        /// <summary>Saves a menu and its categories/items, returning the menu id.</summary>
        public async Task<int> SaveMenuAsync(PosMenu model)
        {
            // Normalisation changes the caller's model in place: names are trimmed, and blank
            // optional text becomes null rather than an empty string.
            model.Name = model.Name?.Trim() ?? string.Empty;
            model.RegionalName = string.IsNullOrWhiteSpace(model.RegionalName) ? null : model.RegionalName.Trim();
            model.Note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim();
            if (string.IsNullOrEmpty(model.Name))
                throw new InvalidOperationException("Menu name is required.");

            foreach (var category in model.Categories)
            {
                category.Name = category.Name?.Trim() ?? string.Empty;
                category.RegionalName = string.IsNullOrWhiteSpace(category.RegionalName) ? null : category.RegionalName.Trim();
                if (string.IsNullOrEmpty(category.Name))
                    throw new InvalidOperationException("Every category needs a name.");
                // Duplicate items are checked within a category only, so the same item may still
                // appear in two different categories.
                if (category.Items.GroupBy(i => i.ItemId).FirstOrDefault(g => g.Count() > 1) is { } duplicated)
                    throw new InvalidOperationException($"Category '{category.Name}' has the same item twice.");

                // Non-positive picture ids count as no picture, so they are neither checked for
                // existence below nor stored.
                if (category.ImageId is <= 0) category.ImageId = null;
                foreach (var item in category.Items.Where(i => i.ImageId is <= 0))
                    item.ImageId = null;
            }

            // Category names must be unique within the menu, ignoring case and compared after
            // trimming, so "Drinks" and " drinks " collide.
            if (model.Categories.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dupCategory)
                throw new InvalidOperationException($"Category '{dupCategory.Key}' is entered twice.");

            // Every check and write below shares this connection and transaction, so a failure at
            // any step leaves the stored menu unchanged.
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                // Menu names must be unique among the other menus; a new menu's Id is not
                // positive, so it excludes no existing row and is compared with every menu.
                SqlQuery = "SELECT COUNT(*) FROM `TblPosMenu` WHERE `Name` = @Name AND `Id` <> @Id;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.Id }, transaction) > 0)
                    throw new InvalidOperationException($"A screen menu named '{model.Name}' already exists.");

                var itemIds = model.Categories.SelectMany(c => c.Items.Select(i => i.ItemId)).Distinct().ToArray();
                if (itemIds.Length > 0)
                {
                    SqlQuery = "SELECT `ItemId`, `TypeId`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;";
                    // Ids with no catalogue row get no dictionary entry, and the loop below turns
                    // that into an error.
                    var info = (await cn.QueryAsync<(int ItemId, int TypeId, string ItemName)>(SqlQuery, new { Ids = itemIds }, transaction))
                        .ToDictionary(x => x.ItemId);
                    foreach (var itemId in itemIds)
                    {
                        if (!info.TryGetValue(itemId, out var item))
                            throw new InvalidOperationException("One of the items on the menu no longer exists.");
                        if (!SellableTypes.Contains(item.TypeId))
                            throw new InvalidOperationException($"'{item.ItemName}' cannot be sold at the POS. Use inventory, assembly, menu or combo items.");
                    }
                }

                // Gathers the distinct category and item picture ids; the COUNT matches the array
                // length only if every id exists. Example: ids {4, 9} with 9 deleted gives a count
                // of 1, not 2, and the save fails.
                var imageIds = model.Categories.Select(c => c.ImageId)
                    .Concat(model.Categories.SelectMany(c => c.Items.Select(i => i.ImageId)))
                    .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToArray();
                if (imageIds.Length > 0)
                {
                    SqlQuery = "SELECT COUNT(*) FROM `TblPosImage` WHERE `Id` IN @Ids;";
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Ids = imageIds }, transaction) != imageIds.Length)
                        throw new InvalidOperationException("One of the pictures was removed. Upload it again.");
                }

                // A positive Id updates in place; otherwise the menu is inserted and
                // LAST_INSERT_ID is written back into model.Id so the child rows can use it.
                if (model.Id > 0)
                {
                    SqlQuery = "UPDATE `TblPosMenu` SET `Name` = @Name, `RegionalName` = @RegionalName, `IsActive` = @IsActive, `Note` = @Note WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, model, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblPosMenu` (`Name`, `RegionalName`, `IsActive`, `Note`) VALUES (@Name, @RegionalName, @IsActive, @Note);
SELECT LAST_INSERT_ID();";
                    model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, model, transaction);
                }

                SqlQuery = "SELECT `Id` FROM `TblPosMenuCategory` WHERE `MenuId` = @Id;";
                // Categories stored for this menu but missing from the model are deleted; the set
                // is read before any insert, so categories added in this save are never in it.
                var existing = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToHashSet();
                foreach (var id in existing.Where(id => model.Categories.All(c => c.Id != id)))
                {
                    await cn.ExecuteAsync("DELETE FROM `TblPosMenuCategory` WHERE `Id` = @Id;", new { Id = id }, transaction);
                }

                // Sort order is rewritten from list position, starting at 1, so the order of the
                // model's list is the order stored.
                int categorySort = 1;
                foreach (var category in model.Categories)
                {
                    category.MenuId = model.Id;
                    category.SortOrder = categorySort++;

                    // A category is updated only if its id already belongs to this menu; any other
                    // id, positive or not, falls through to an insert and gets a new id.
                    if (category.Id > 0 && existing.Contains(category.Id))
                    {
                        await cn.ExecuteAsync(@"
UPDATE `TblPosMenuCategory` SET `Name` = @Name, `RegionalName` = @RegionalName, `ImagePath` = @ImagePath, `ImageId` = @ImageId,
    `SortOrder` = @SortOrder, `IsActive` = @IsActive
WHERE `Id` = @Id;", category, transaction);
                        // Items are removed and reinserted below rather than compared, so menu
                        // item row ids change on every save.
                        await cn.ExecuteAsync("DELETE FROM `TblPosMenuItem` WHERE `CategoryId` = @Id;", new { Id = category.Id }, transaction);
                    }
                    else
                    {
                        category.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosMenuCategory` (`MenuId`, `Name`, `RegionalName`, `ImagePath`, `ImageId`, `SortOrder`, `IsActive`)
VALUES (@MenuId, @Name, @RegionalName, @ImagePath, @ImageId, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();", category, transaction);
                    }

                    int itemSort = 1;
                    // Each item takes the category's final id, including a freshly inserted one,
                    // and its list position as SortOrder.
                    foreach (var mi in category.Items) { mi.CategoryId = category.Id; mi.SortOrder = itemSort++; }

                    if (category.Items.Any())
                    {
                        // Given a list, Dapper runs the insert once for each element.
                        await cn.ExecuteAsync(@"
INSERT INTO `TblPosMenuItem` (`CategoryId`, `ItemId`, `SortOrder`, `IsFavourite`, `IsActive`, `ImageId`)
VALUES (@CategoryId, @ItemId, @SortOrder, @IsFavourite, @IsActive, @ImageId);", category.Items, transaction);
                    }
                }

                // Runs after the new references are written, so pictures attached in this save are
                // not pruned.
                await DeleteUnusedImagesAsync(cn, transaction);

                // Drops price overrides for items that are no longer in any category of this menu.
                await cn.ExecuteAsync(@"
DELETE p FROM `TblPosMenuPrice` p
WHERE p.`MenuId` = @Id AND NOT EXISTS (
    SELECT 1 FROM `TblPosMenuItem` mi INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId`
    WHERE c.`MenuId` = p.`MenuId` AND mi.`ItemId` = p.`ItemId`);", new { model.Id }, transaction);

                transaction.Commit();
                return model.Id;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Callers get a plain Exception with the original message and the original as
                // InnerException, validation errors included.
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task DeleteMenuAsync(int id)
        {
            // Joins the names of terminals that point at this menu in any of their three slots;
            // GROUP_CONCAT gives NULL when none do, which the check below treats as free to
            // delete.
            SqlQuery = "SELECT GROUP_CONCAT(`Name` SEPARATOR ', ') FROM `TblPosTerminal` WHERE @Id IN (`QsMenuId`, `TsMenuId`, `DeliveryMenuId`);";
            var using_ = await ExecuteScalarAsync<string?>(SqlQuery, new { Id = id });
            if (!string.IsNullOrEmpty(using_))
                throw new InvalidOperationException($"This menu is used by terminal(s): {using_}. Choose another menu for them first.");

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "DELETE FROM `TblPosMenu` WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                // Pictures left unreferenced and older than a day are pruned in the same
                // transaction as the delete.
                await DeleteUnusedImagesAsync(cn, transaction);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<int> AddImageAsync(PosImage image, int userId)
        {
            // The content type is trimmed and lower-cased before the check against
            // PosImageRules.ContentTypes and is stored in that form.
            var contentType = image.ContentType?.Trim().ToLowerInvariant() ?? "";
            if (!PosImageRules.ContentTypes.Contains(contentType))
                throw new InvalidOperationException("Use a JPG, PNG or WebP picture.");
            if (image.ImageData == null || image.ImageData.Length == 0)
                throw new InvalidOperationException("The picture is empty.");
            // The limit is 1,048,576 bytes, and a picture of exactly that size is accepted.
            if (image.ImageData.Length > 1048576)
                throw new InvalidOperationException("The picture is larger than 1 MB.");

            SqlQuery = @"
INSERT INTO `TblPosImage` (`ImageData`, `ContentType`, `ByteSize`, `CreatedBy`) VALUES (@ImageData, @ContentType, @ByteSize, @CreatedBy);
SELECT LAST_INSERT_ID();";

            // ByteSize comes from the data length, a non-positive userId is stored as NULL, and
            // the new picture id is returned.
            return await ExecuteScalarAsync<int>(SqlQuery, new
            {
                ImageData = image.ImageData,
                ContentType = contentType,
                ByteSize = image.ImageData.Length,
                CreatedBy = userId > 0 ? (int?)userId : null
            });
        }

        public async Task<IEnumerable<PosImage>> GetImagesAsync(int[] ids)
        {
            // Non-positive ids and duplicates are dropped and at most 500 ids are kept, so asking
            // for 600 returns at most 500 pictures; an empty list returns without a query, which
            // also avoids an empty IN list.
            ids = ids.Where(id => id > 0).Distinct().Take(500).ToArray();
            if (ids.Length == 0) return Enumerable.Empty<PosImage>();

            SqlQuery = "SELECT `Id`, `ContentType`, `ImageData`, `ByteSize` FROM `TblPosImage` WHERE `Id` IN @Ids;";
            return await GetDataListAsync<PosImage>(SqlQuery, new { Ids = ids });
        }

        /// <summary>One picture per item already used on a menu, so re-adding the item keeps its picture.</summary>
        public async Task<IEnumerable<PosItemImage>> GetItemImagesAsync()
        {
            // When an item has pictures on several menus, the highest picture id is the one
            // returned.
            SqlQuery = "SELECT `ItemId`, MAX(`ImageId`) AS ImageId FROM `TblPosMenuItem` WHERE `ImageId` IS NOT NULL GROUP BY `ItemId`;";
            return await GetDataListAsync<PosItemImage>(SqlQuery);
        }

        /// <summary>
        /// Deletes pictures more than a day old that no category or menu item references; it runs
        /// on the caller's connection and transaction, so the prune commits or rolls back together
        /// with the save or delete.
        /// </summary>
        private static Task DeleteUnusedImagesAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction)
        {
            // The day's grace period is what lets an uploaded picture sit in the
            // uploader's editor while they decide how to build the menu.
            const string sql = @"
DELETE img FROM `TblPosImage` img
WHERE img.`CreatedAt` < NOW() - INTERVAL 1 DAY
  AND NOT EXISTS (SELECT 1 FROM `TblPosMenuCategory` c WHERE c.`ImageId` = img.`Id`)
  AND NOT EXISTS (SELECT 1 FROM `TblPosMenuItem` mi WHERE mi.`ImageId` = img.`Id`);";
            return cn.ExecuteAsync(sql, transaction: transaction);
        }

        public async Task<IEnumerable<PosMenuPriceRow>> GetPriceRowsAsync(int menuId)
        {
            const int MenuItem = 5, Assembly = 2, Inventory = 3, Combo = 6;
            // Returns one row for each sellable option of every item on the menu. Menu items get
            // one row per active portion (UnitId 0), inventory and assembly items one row per unit
            // (PortionId 0), and combos a single row with both set to 0. The base unit's price is
            // the item's BaseSellPrice, while other units use their own. Each branch left-joins
            // its override, so Price is null when none is stored and IsHidden defaults to 0.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TypeId` AS ItemTypeId,
       p.`Id` AS PortionId, 0 AS UnitId, p.`Name` AS VariantName, p.`Price` AS BasePrice,
       COALESCE(o.`IsHidden`, 0) AS IsHidden, o.`Price`, p.`SortOrder` AS VariantSort
FROM `TblItem` i
INNER JOIN `TblMenuItemPortion` p ON p.`ItemId` = i.`ItemId` AND p.`IsActive` = 1
LEFT JOIN `TblPosMenuPrice` o ON o.`MenuId` = @MenuId AND o.`ItemId` = i.`ItemId` AND o.`PortionId` = p.`Id` AND o.`UnitId` = 0
WHERE i.`TypeId` = @MenuItemType AND i.`ItemId` IN (SELECT mi.`ItemId` FROM `TblPosMenuItem` mi INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId` WHERE c.`MenuId` = @MenuId)
UNION ALL
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TypeId`,
       0, iu.`UnitId`, u.`Code`, CASE WHEN iu.`IsBase` = 1 THEN i.`BaseSellPrice` ELSE iu.`BaseSellPrice` END,
       COALESCE(o.`IsHidden`, 0), o.`Price`, iu.`Pack`
FROM `TblItem` i
INNER JOIN `TblItemUnit` iu ON iu.`ItemId` = i.`ItemId`
INNER JOIN `TblUnits` u ON u.`Id` = iu.`UnitId`
LEFT JOIN `TblPosMenuPrice` o ON o.`MenuId` = @MenuId AND o.`ItemId` = i.`ItemId` AND o.`PortionId` = 0 AND o.`UnitId` = iu.`UnitId`
WHERE i.`TypeId` IN (@Inventory, @Assembly) AND i.`ItemId` IN (SELECT mi.`ItemId` FROM `TblPosMenuItem` mi INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId` WHERE c.`MenuId` = @MenuId)
UNION ALL
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TypeId`,
       0, 0, NULL, i.`BaseSellPrice`,
       COALESCE(o.`IsHidden`, 0), o.`Price`, 0
FROM `TblItem` i
LEFT JOIN `TblPosMenuPrice` o ON o.`MenuId` = @MenuId AND o.`ItemId` = i.`ItemId` AND o.`PortionId` = 0 AND o.`UnitId` = 0
WHERE i.`TypeId` = @Combo AND i.`ItemId` IN (SELECT mi.`ItemId` FROM `TblPosMenuItem` mi INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId` WHERE c.`MenuId` = @MenuId)
ORDER BY `ItemName`, `VariantSort`;";

            return await GetDataListAsync<PosMenuPriceRow>(SqlQuery, new { MenuId = menuId, MenuItemType = MenuItem, Assembly, Inventory, Combo });
        }

        /// <summary>Stores menu prices and hidden options; a blank price stores NULL (inherit), not 0.</summary>
        public async Task SavePriceRowsAsync(int menuId, List<PosMenuPriceRow> rows)
        {
            // Price is nullable, and only a present negative value fails; a null price means no
            // override.
            if (rows.Any(r => r.Price is < 0))
                throw new InvalidOperationException("A menu price cannot be negative.");

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblPosMenu` WHERE `Id` = @Id;";
                // Fails inside the transaction when the menu id has no row.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = menuId }, transaction) == 0)
                    throw new InvalidOperationException("Screen menu not found.");

                // Variants merge on the POS by item alone, so an item whose options are all
                // hidden could never be sold from this menu.
                var allHidden = rows.Where(r => r.PortionId > 0 || r.UnitId > 0)
                                    .GroupBy(r => r.ItemId)
                                    .FirstOrDefault(g => g.All(r => r.IsHidden));
                // Combo rows have PortionId and UnitId both 0 and are skipped here. Example: an
                // item with Small and Large portions both hidden fails, while one with only Large
                // hidden passes.
                if (allHidden != null)
                    throw new InvalidOperationException($"'{allHidden.First().ItemName}' has every option hidden. Remove it from the menu instead.");

                // All overrides for the menu are replaced: they are deleted here, and only rows
                // with a price or the hide flag are inserted again, so clearing both on a row
                // removes its override.
                await cn.ExecuteAsync("DELETE FROM `TblPosMenuPrice` WHERE `MenuId` = @Id;", new { Id = menuId }, transaction);

                var adjusted = rows.Where(r => r.IsHidden || r.Price.HasValue)
                    .Select(r => new { MenuId = menuId, r.ItemId, r.PortionId, r.UnitId, r.IsHidden, r.Price }).ToList();
                // The insert is skipped when no row differs from the defaults.
                if (adjusted.Any())
                {
                    await cn.ExecuteAsync(@"
INSERT INTO `TblPosMenuPrice` (`MenuId`, `ItemId`, `PortionId`, `UnitId`, `IsHidden`, `Price`)
VALUES (@MenuId, @ItemId, @PortionId, @UnitId, @IsHidden, @Price);", adjusted, transaction);
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
