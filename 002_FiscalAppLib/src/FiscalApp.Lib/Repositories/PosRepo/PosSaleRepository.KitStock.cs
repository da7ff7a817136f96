using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>
    /// The stock side of a sale with menu kits: the stock movement
    /// requests behind the priced lines, and the recipe ingredients
    /// behind each menu-kit line.
    /// </summary>
    public partial class PosSaleRepository
    {
        #region Lines

        /// <summary>
        /// One request per priced line that is not a menu kit, plus one
        /// per recipe ingredient of each menu-kit header line, kept in a
        /// second list. A bend-kit line's pack is read from its own unit.
        /// Ingredient qty scales by the header line's total qty x the
        /// recipe row's qty, at the recipe row's own unit pack — the unit
        /// it was configured under, which need not be the header line's.
        /// </summary>
        private static async Task<(List<StockMovementRequest> Headers, List<StockMovementRequest> Recipes)> BuildKitCogsRequestsAsync(
            List<PricedLine> lines,
            Dictionary<int, ItemFacts> items,
            int warehouseId,
            DateTime date,
            string refType,
            int refId,
            Func<PricedLine, int> refDtlIdOf,
            IDbConnection cn, IDbTransaction? transaction = null)
        {
            var requests = new List<StockMovementRequest>();
            var CookRequests = new List<StockMovementRequest>();
            // Lines without an item are left out, so the ItemId dereference below cannot hit null.
            // Dish and combo lines are handled from their recipes further down.
            foreach (var pl in lines.Where(l => l.ItemTypeId is not (ItemType.Dish or ItemType.Combo) && l.Line.ItemId != null))
            {
                var facts = items[pl.Line.ItemId!.Value];
                var pack = pl.Pack;
                if (pl.Line.LineKind == PosLineKind.BendKit)
                {
                    // One lookup per bend-kit line. When the item has no row for that unit, the
                    // pack falls back to 1 instead of the pack already on the priced line.
                    pack = await cn.ExecuteScalarAsync<decimal?>(
                        "SELECT `Pack` FROM `TblItemUnit` WHERE `ItemId` = @ItemId AND `UnitId` = @UnitId;",
                        new { facts.ItemId, pl.UnitId },
                        transaction) ?? 1m;
                }
                requests.Add(KitCogsRequest(
                    facts.ItemId, pl.UnitId, pack, pl.TotalQty,
                    refDtlIdOf(pl), facts.TrackingMethod,
                    warehouseId, date, refType, refId));
            }

            // Menu-kit lines without a portion are skipped here, and they are also excluded by the
            // first loop, so such a line produces no stock request at all.
            var tMenuKit = lines.Where(l => l.ItemTypeId is ItemType.Dish or ItemType.Combo && l.Line.PortionId != null).ToList();
            if (tMenuKit.Any())
            {
                // The inner join on TblItem drops recipe rows whose ingredient item is missing.
                // The left join keeps rows with no unit entry and gives them pack 1.
                var rows = (await cn.QueryAsync<(int PortionId, int ItemId, int UnitId, decimal Qty, decimal Pack, int TrackingMethod)>("""
                SELECT r.`PortionId`, r.`IngredientItemId`, r.`UnitId`, r.`Qty`, COALESCE(iu.`Pack`, 1) AS Pack, i.`TrackingMethod`
                FROM `TblMenuItemRecipe` r
                INNER JOIN `TblItem` i ON i.`ItemId` = r.`IngredientItemId`
                LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = r.`IngredientItemId` AND iu.`UnitId` = r.`UnitId`
                WHERE r.`PortionId` IN @Ids;
                """, new { Ids = tMenuKit.Select(l => l.Line.PortionId!.Value).Distinct().ToArray() }, transaction))
                    .ToList();

                foreach (var pl in tMenuKit)
                {
                    // 'replaced' holds the ingredients swapped out on this
                    // kit line; their recipe rows are left out.
                    var replaced = pl.Children.Where(c => c.ReplacesIngredientItemId != null).Select(c => c.ReplacesIngredientItemId!.Value).ToHashSet();
                    // Example: a header line with TotalQty 2 and a recipe row with Qty 0.25 gives
                    // an ingredient request of 0.5, at the recipe row's unit and pack.
                    foreach (var r in rows.Where(r => r.PortionId == pl.Line.PortionId && !replaced.Contains(r.ItemId)))
                    {
                        CookRequests.Add(KitCogsRequest(
                            r.ItemId, r.UnitId, r.Pack, r.Qty * pl.TotalQty,
                            refDtlIdOf(pl), (InventoryTrackingMethod)r.TrackingMethod,
                            warehouseId, date, refType, refId));
                    }
                }
            }

            // Headers and ingredients stay in separate lists, even though both carry the kit
            // line's detail id as their reference.
            return (requests, CookRequests);
        }

        /// <summary>A stock-out request for one line or recipe ingredient of the sale.</summary>
        private static StockMovementRequest KitCogsRequest(int itemId, int unitId, decimal pack, decimal qty, int refDtlId,
            InventoryTrackingMethod trackingMethod, int warehouseId, DateTime date, string refType, int refId) => new()
        {
            ItemId = itemId,
            WarehouseId = warehouseId,
            UnitId = unitId,
            Pack = pack,
            Qty = qty,
            Flow = StockFlow.Out,
            TranDate = date,
            RefType = refType,
            RefTrId = refId,
            RefDtlId = refDtlId,
            TrackingMethod = trackingMethod
        };
        #endregion
    }
}
