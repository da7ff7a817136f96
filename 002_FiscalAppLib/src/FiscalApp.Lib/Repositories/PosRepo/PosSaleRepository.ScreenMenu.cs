/*
 * Assembles the product grid for one POS menu: its active categories, the buttons in each
 * category, and the sellable variants and combo groups behind each button. It runs a fixed series
 * of Dapper queries against the same connection and optional transaction, loads all related rows
 * for the menu's items at once, and matches them up in memory. Price overrides for the menu can
 * replace a variant's price or hide it. The variant source depends on item type: dishes use
 * portions, combos get one fixed-price variant plus their groups, and every other type uses its
 * units. A second helper loads per-item posting facts keyed by item id.
 */
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.PosRepo;

public partial class PosSaleRepository : FiscalApp.Lib.Repositories.TransactionRep.ItemTransactionRepoBase, IPosSaleRepository
{
    /// <summary>
    /// Returns null when the menu id is missing or inactive; otherwise the menu with every
    /// category, including empty ones, and buttons only for items that end up with at least one
    /// visible variant.
    /// </summary>
    private static async Task<PosScreenMenu?> BuildScreenMenuAsync(IDbConnection cn, IDbTransaction? transaction, int menuId)
    {
        var menu = await cn.QuerySingleOrDefaultAsync<PosScreenMenu>("SELECT `Id`, `Name` FROM `TblPosMenu` WHERE `Id` = @Id AND `IsActive` = 1;", new { Id = menuId }, transaction);
        if (menu is null) return null;

        // Categories come back in SortOrder then Id order, and buttons are later appended to these
        // same objects, so this order is the on-screen order.
        menu.Categories = (await cn.QueryAsync<PosScreenCategory>(@"
SELECT `Id`, `Name`, `RegionalName`, `ImageId`, `ImagePath` FROM `TblPosMenuCategory` WHERE `MenuId` = @Id AND `IsActive` = 1 ORDER BY `SortOrder`, `Id`;",
            new { Id = menuId }, transaction)).ToList();

        // Each row is one button and needs an active category, an active menu item and an active
        // item. Rows are sorted by category and then position, so buttons are added to each
        // category in display order.
        var buttons = (await cn.QueryAsync<(int CatId, int ItemId, int TypeId, string ItemCode, string ItemName, string RegionalName, string? PosDisplayName, string? PosDisplayNameRegional,
                string? PosImagePath, int? ImageId, bool IsFavourite, int? DefSalesTaxId, string? BarCode, decimal BaseSellPrice, int DefUnitSale)>(@"
SELECT mi.`CategoryId`, i.`ItemId`, i.`TypeId`, i.`ItemCode`, i.`ItemName`, i.`RegionalName`, i.`PosDisplayName`, i.`PosDisplayNameRegional`,
       i.`PosImagePath`, mi.`ImageId`, mi.`IsFavourite`, i.`DefSalesTaxId`, i.`BarCode`, i.`BaseSellPrice`, i.`DefUnitSale`
FROM `TblPosMenuItem` mi
INNER JOIN `TblPosMenuCategory` c ON c.`Id` = mi.`CategoryId`
INNER JOIN `TblItem` i ON i.`ItemId` = mi.`ItemId`
WHERE c.`MenuId` = @Id AND c.`IsActive` = 1 AND mi.`IsActive` = 1 AND i.`IsActive` = 1
ORDER BY mi.`CategoryId`, mi.`SortOrder`, mi.`Id`;", new { Id = menuId }, transaction)).ToList();

        // With no buttons, the portion, unit, override and combo queries are skipped and the menu
        // is returned with empty categories.
        if (!buttons.Any()) return menu;
        int[] itemIds = buttons.Select(b => b.ItemId).Distinct().ToArray();

        var overrides = (await cn.QueryAsync<PosMenuPrice>("SELECT * FROM `TblPosMenuPrice` WHERE `MenuId` = @Id;", new { Id = menuId }, transaction)).ToList();
        var portions = (await cn.QueryAsync<MenuItemPortion>("SELECT * FROM `TblMenuItemPortion` WHERE `ItemId` IN @Ids AND `IsActive` = 1 ORDER BY `SortOrder`, `Id`;",
            new { Ids = itemIds }, transaction)).ToList();
        // Skipped when there are no portions, so no IN query runs with an empty id list.
        var portionGroups = portions.Any()
            ? (await cn.QueryAsync<(int PortionId, int GroupId)>("SELECT `PortionId`, `GroupId` FROM `TblMenuItemPortionModifierGroup` WHERE `PortionId` IN @Ids ORDER BY `SortOrder`;",
                new { Ids = portions.Select(p => p.Id).ToArray() }, transaction)).ToList()
            : new List<(int PortionId, int GroupId)>();
        // Sorted by Pack ascending, so a unit item's first variant is its smallest pack. That
        // variant becomes the fallback default.
        var units = (await cn.QueryAsync<(int ItemId, int UnitId, decimal Pack, decimal BaseSellPrice, bool IsBase, string? BarCode, string UnitCode)>(@"
SELECT iu.`ItemId`, iu.`UnitId`, iu.`Pack`, iu.`BaseSellPrice`, iu.`IsBase`, iu.`BarCode`, u.`Code` AS UnitCode
FROM `TblItemUnit` iu INNER JOIN `TblUnits` u ON u.`Id` = iu.`UnitId`
WHERE iu.`ItemId` IN @Ids ORDER BY iu.`Pack`;", new { Ids = itemIds }, transaction)).ToList();

        // Combo groups are loaded only for buttons whose type id is 6.
        int[] comboItemIds = buttons.Where(b => b.TypeId == 6).Select(b => b.ItemId).Distinct().ToArray();
        List<ComboGroup> comboGroups = new();
        if (comboItemIds.Any())
        {
            comboGroups = (await cn.QueryAsync<ComboGroup>("SELECT * FROM `TblComboGroup` WHERE `ComboItemId` IN @Ids ORDER BY `SortOrder`, `Id`;",
                new { Ids = comboItemIds }, transaction)).ToList();
            var comboOptions = comboGroups.Any()
                ? (await cn.QueryAsync<ComboGroupOption>(@"
SELECT o.*, i.`ItemCode`, i.`ItemName`, i.`TypeId` AS ItemTypeId, p.`Name` AS PortionName, u.`Code` AS UnitCode
FROM `TblComboGroupOption` o
INNER JOIN `TblItem` i ON i.`ItemId` = o.`ItemId`
LEFT JOIN `TblMenuItemPortion` p ON p.`Id` = o.`PortionId`
LEFT JOIN `TblUnits` u ON u.`Id` = o.`UnitId`
WHERE o.`ComboGroupId` IN @Ids AND i.`IsActive` = 1 AND (o.`PortionId` IS NULL OR p.`IsActive` = 1)
ORDER BY o.`ComboGroupId`, o.`SortOrder`;",
                    new { Ids = comboGroups.Select(g => g.Id).ToArray() }, transaction)).ToList()
                : new List<ComboGroupOption>();
            // Options were loaded for all groups at once and are split per group here, keeping
            // their SortOrder.
            foreach (var g in comboGroups) g.Options = comboOptions.Where(o => o.ComboGroupId == g.Id).ToList();
        }

        foreach (var b in buttons)
        {
            // A blank PosDisplayName falls back to ItemName, and the regional text follows the
            // same rule. A missing default sales tax becomes TaxId 0.
            var btn = new PosScreenButton
            {
                ItemId = b.ItemId, TypeId = b.TypeId, ItemCode = b.ItemCode, ItemName = b.ItemName, RegionalName = b.RegionalName,
                Text = string.IsNullOrWhiteSpace(b.PosDisplayName) ? b.ItemName : b.PosDisplayName!,
                RegionalText = string.IsNullOrWhiteSpace(b.PosDisplayNameRegional) ? b.RegionalName : b.PosDisplayNameRegional!,
                ImageId = b.ImageId, ImagePath = b.PosImagePath, IsFavourite = b.IsFavourite, TaxId = b.DefSalesTaxId ?? 0, BarCode = b.BarCode
            };

            switch (b.TypeId)
            {
                case (int)ItemType.Dish:
                    foreach (var portion in portions.Where(p => p.ItemId == b.ItemId))
                    {
                        // Lookup by item and portion, with unit 0. A hidden override drops the
                        // portion; otherwise the override price wins. Example: portions Small 5.00
                        // and Large 8.00, with an override of 7.50 on Large, give the variants
                        // Small 5.00 and Large 7.50.
                        var ov = Price(overrides, b.ItemId, portion.Id, 0);
                        if (ov?.IsHidden == true) continue;
                        btn.Variants.Add(new PosScreenVariant
                        {
                            PortionId = portion.Id, Name = portion.Name, RegionalName = portion.RegionalName,
                            Price = ov?.Price ?? portion.Price, IsDefault = portion.IsDefault, BarCode = portion.BarCode,
                            ModifierGroupIds = portionGroups.Where(pg => pg.PortionId == portion.Id).Select(pg => pg.GroupId).ToList()
                        });
                    }
                    break;
                case (int)ItemType.Combo:
                    var comboPrice = Price(overrides, b.ItemId, 0, 0);
                    // This continue applies to the enclosing foreach, so a hidden combo gets no
                    // button at all.
                    if (comboPrice?.IsHidden == true) continue;
                    btn.Variants.Add(new PosScreenVariant { Name = b.ItemName, Price = comboPrice?.Price ?? b.BaseSellPrice, IsDefault = true });
                    btn.ComboGroups = comboGroups.Where(g => g.ComboItemId == b.ItemId).ToList();
                    break;
                default:
                    foreach (var unit in units.Where(u => u.ItemId == b.ItemId))
                    {
                        var uov = Price(overrides, b.ItemId, 0, unit.UnitId);
                        if (uov?.IsHidden == true) continue;
                        // The base unit takes the item's own sell price and other units take their
                        // unit row's price. Any override price then replaces either one.
                        decimal unitPrice = unit.IsBase ? b.BaseSellPrice : unit.BaseSellPrice;
                        btn.Variants.Add(new PosScreenVariant
                        {
                            UnitId = unit.UnitId, Name = unit.UnitCode ?? "", Price = uov?.Price ?? unitPrice, Pack = unit.Pack,
                            IsDefault = unit.UnitId == b.DefUnitSale, BarCode = unit.BarCode
                        });
                    }
                    if (btn.Variants.Any() && !btn.Variants.Any(v => v.IsDefault)) btn.Variants[0].IsDefault = true;
                    break;
            }

            // A button whose variants were all hidden or that has none is left out.
            if (!btn.Variants.Any()) continue;
            if (!btn.Variants.Any(v => v.IsDefault)) btn.Variants[0].IsDefault = true;
            // The button is added only if its category is in the loaded list; otherwise it is
            // dropped silently.
            menu.Categories.FirstOrDefault(c => c.Id == b.CatId)?.Buttons.Add(btn);
        }
        return menu;
    }

    private static async Task<Dictionary<int, ItemFacts>> LoadItemFactsAsync(IDbConnection cn, IDbTransaction? transaction, IEnumerable<int> itemIds)
    {
        // Ids of zero or below are ignored and duplicates are removed. If nothing remains, an
        // empty dictionary is returned and no query runs.
        int[] ids = itemIds.Where(i => i > 0).Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<int, ItemFacts>();
        const string sql = @"
SELECT `ItemId`, `TypeId`, `ItemName`, `RegionalName`, `BaseUnitId`, `DefSalesTaxId`, `AccIdIncome`, `AccIdCogs`, `AccIdAsset`, `TrackingMethod`, `PosGroupId`
FROM `TblItem` WHERE `ItemId` IN @Ids;";
        // Keyed by ItemId. Ids with no TblItem row are absent, so callers must handle a missing
        // key.
        return (await cn.QueryAsync<ItemFacts>(sql, new { Ids = ids }, transaction)).ToDictionary(x => x.ItemId);
    }
}
