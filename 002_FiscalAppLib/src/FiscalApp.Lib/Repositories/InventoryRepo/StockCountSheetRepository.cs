using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public class StockCountSheetRepository : MasterBase, IStockCountSheetRepository
    {
        private readonly IUserBranchAccessRepository _branchAccess;

        public StockCountSheetRepository(ITenantContext tenantContext, IUserBranchAccessRepository branchAccess)
            : base(tenantContext)
        {
            _branchAccess = branchAccess;
        }

        public async Task<StockCountSheet> GetAsync(StockCountSheetRequest request)
        {
            if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.StockAdjustment, RightType.View))
            {
                throw new UnauthorizedAccessException("Not authorised to print a count sheet. The Stock Adjustment View right is required.");
            }

            using var cn = DapperConnection();
            // Opening the connection here keeps one connection for every query below. Dapper would
            // otherwise open and close it on each call. The using disposes it.
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }

            // The warehouse (and so its branch) decides both branch access and the
            // quantities: the books are shown for the warehouse being counted.
            var wh = await cn.QueryFirstOrDefaultAsync<(int Id, string Name, int BranchId, string BranchName)>(@"
SELECT w.`Id`, w.`Name`, w.`BranchId`, b.`Name` AS BranchName
FROM `TblWarehouse` w INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
WHERE w.`Id` = @WarehouseId;", new { request.WarehouseId });
            // With no matching row, QueryFirstOrDefault returns the default tuple, so an Id of 0
            // means the warehouse does not exist.
            if (wh.Id == 0)
            {
                throw new InvalidOperationException("Warehouse not found.");
            }
            // Access is checked against the warehouse's own branch, read from the database, not
            // against anything the request supplies.
            if (!await _branchAccess.ValidateAccessAsync(request.UserId, wh.BranchId, wh.Id))
            {
                throw new UnauthorizedAccessException("You do not have access to this warehouse.");
            }

            // Non-positive ids are dropped and duplicates removed. A null list, an empty list, or
            // a list holding only such ids adds no category clause and so covers every category.
            var categoryIds = request.CategoryIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var where = categoryIds.Any() ? "AND i.`CatId` IN @CategoryIds" : "";
            // One parameter object serves every query. Normal stands in when an item has no
            // tracking method, so TrackingMethod always maps to an int.
            var p = new { request.WarehouseId, CategoryIds = categoryIds, Normal = (int)ItemTrackingMethod.Normal };

            // Stockable items only. IsActive already drops anything merged, deactivated or
            // set off; TypeId confines it to goods, since a service holds no stock and has
            // nothing to count.
            var items = (await cn.QueryAsync<ItemRow>(@"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`RegionalName`, c.`Name` AS CategoryName, i.`RackPosition`,
       u.`Code` AS UnitCode, COALESCE(i.`TrackingMethod`, @Normal) AS TrackingMethod
FROM `TblItem` i
INNER JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
LEFT JOIN `TblItemCategory` c ON c.`Id` = i.`CatId`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN (2, 3) " + where + ";", p)).ToList();

            // On-hand per item, from the ledger: the only current source of stock, taking
            // inflow as + and outflow as -. A warehouse with no movement yet reads as zero.
            var onHand = (await cn.QueryAsync<(int ItemId, decimal Qty)>(@"
SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END)
FROM `TblStockLedger`
WHERE `WarehouseId` = @WarehouseId
GROUP BY `ItemId`;", p)).ToDictionary(r => r.ItemId, r => r.Qty);

            // On-hand per batch, where a batch is still held here. Grouping by batch number
            // alone would merge two lots of the same code that share a number: the ledger
            // only guards uniqueness against itself, so an opening balance and a purchase
            // can carry one. The ManBatchNumber / ExpiryDate pairs in each row sit
            // alongside it because they describe the lot they arrived with - carrying them
            // is how a transfer stays the same batch.
            var batches = (await cn.QueryAsync<BatchRow>(@"
SELECT s.`ItemId`, s.`BatchNumber`, info.`ManBatchNumber`, info.`ExpiryDate`, s.`Qty`
FROM (
    SELECT `ItemId`, `BatchNumber`,
           SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS Qty
    FROM `TblStockLedger`
    WHERE `WarehouseId` = @WarehouseId AND `BatchNumber` IS NOT NULL AND `BatchNumber` <> ''
    GROUP BY `ItemId`, `BatchNumber`
) s
LEFT JOIN (
    SELECT `ItemId`, `BatchNumber`, MAX(`ManBatchNumber`) AS ManBatchNumber, MAX(`ExpiryDate`) AS ExpiryDate
    FROM `TblStockLedger`
    WHERE `BatchNumber` IS NOT NULL AND `BatchNumber` <> ''
    GROUP BY `ItemId`, `BatchNumber`
) info ON info.`ItemId` = s.`ItemId` AND info.`BatchNumber` = s.`BatchNumber`
WHERE s.`Qty` <> 0;", p)).GroupBy(b => b.ItemId).ToDictionary(g => g.Key, g => g.ToList());

            var lines = new List<StockCountSheetLine>();
            foreach (var item in items)
            {
                var isBatch = item.TrackingMethod == (int)ItemTrackingMethod.Batch;
                var itemBatches = isBatch ? batches.GetValueOrDefault(item.ItemId) : null;
                if (itemBatches != null && itemBatches.Any())
                {
                    // One line per lot held here, so each can be counted and recounted on
                    // its own. Ordering by expiry puts the lots closest to leaving the
                    // shelf first on the page.
                    foreach (var batch in itemBatches.OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.BatchNumber))
                    {
                        lines.Add(NewLine(item, isBatch, batch.Qty, batch));
                    }
                }
                else
                {
                    // An item with no ledger rows here reads as 0 and appears only when
                    // IncludeZeroStock is set. A batch item with no batch held here also falls
                    // through to this total.
                    var qty = onHand.GetValueOrDefault(item.ItemId);
                    if (qty != 0 || request.IncludeZeroStock)
                    {
                        lines.Add(NewLine(item, isBatch, qty, null));
                    }
                }
            }

            lines = Sort(lines, request.SortBy);

            string? categoryNames = null;
            if (categoryIds.Any())
            {
                // Keep the filter line matching the rows it produced when a wanted
                // category id no longer resolves.
                var names = await cn.QueryAsync<string>(
                    "SELECT `Name` FROM `TblItemCategory` WHERE `Id` IN @CategoryIds ORDER BY `Name`;", p);
                categoryNames = string.Join(", ", names);
            }

            var printedBy = await cn.ExecuteScalarAsync<string>(
                "SELECT `Name` FROM `TblAppUser` WHERE `Id` = @UserId;", new { request.UserId }) ?? "";

            return new StockCountSheet
            {
                WarehouseName = wh.Name,
                BranchName = wh.BranchName,
                CategoryFilter = categoryNames,
                PrintedAt = DateTime.UtcNow.AddMinutes(request.UtcOffsetMinutes),
                PrintedBy = printedBy,
                Options = request,
                Lines = lines
            };
        }

        /// <summary>
        /// A null batch gives an item-total line with all batch fields left null.
        /// </summary>
        private static StockCountSheetLine NewLine(ItemRow item, bool isBatch, decimal qty, BatchRow? batch) => new()
        {
            ItemId = item.ItemId,
            ItemCode = item.ItemCode,
            ItemName = item.ItemName,
            RegionalName = item.RegionalName,
            CategoryName = item.CategoryName,
            RackPosition = item.RackPosition,
            UnitCode = item.UnitCode,
            IsBatchItem = isBatch,
            BatchNumber = batch?.BatchNumber,
            ManBatchNumber = batch?.ManBatchNumber,
            ExpiryDate = batch?.ExpiryDate,
            SystemQty = Math.Round(qty, 4)
        };

        private static List<StockCountSheetLine> Sort(List<StockCountSheetLine> lines, StockCountSheetSort sortBy)
        {
            // A position may be blank: it is unset, not equal to the positions that are set,
            // so it is pushed after them.
            int PositionBlank(StockCountSheetLine l) => string.IsNullOrWhiteSpace(l.RackPosition) ? 1 : 0;
            // A null CategoryName comes from the left join when an item has no category, and it is
            // pushed after the named ones.
            int CategoryBlank(StockCountSheetLine l) => string.IsNullOrWhiteSpace(l.CategoryName) ? 1 : 0;

            IOrderedEnumerable<StockCountSheetLine> ordered = sortBy switch
            {
                StockCountSheetSort.RackPosition => lines
                    .OrderBy(PositionBlank)
                    .ThenBy(l => l.RackPosition, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.ItemName, StringComparer.OrdinalIgnoreCase),
                StockCountSheetSort.Category => lines
                    .OrderBy(CategoryBlank)
                    .ThenBy(l => l.CategoryName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.ItemName, StringComparer.OrdinalIgnoreCase),
                StockCountSheetSort.ItemCode => lines.OrderBy(l => l.ItemCode, StringComparer.OrdinalIgnoreCase),
                _ => lines.OrderBy(l => l.ItemName, StringComparer.OrdinalIgnoreCase)
            };
            // OrderBy in LINQ is stable and every sort key is per item, so an item's batch lines
            // keep the expiry order they were added in. ItemId only splits different items that
            // tie on every other key.
            return ordered.ThenBy(l => l.ItemId).ToList();
        }

        /// <summary>
        /// Property names must match the query's column aliases for Dapper to map them.
        /// </summary>
        private sealed class ItemRow
        {
            public int ItemId { get; set; }
            public string ItemCode { get; set; } = "";
            public string ItemName { get; set; } = "";
            public string? RegionalName { get; set; }
            public string? CategoryName { get; set; }
            public string? RackPosition { get; set; }
            public string UnitCode { get; set; } = "";
            public int TrackingMethod { get; set; }
        }

        private sealed class BatchRow
        {
            public int ItemId { get; set; }
            public string BatchNumber { get; set; } = "";
            public string? ManBatchNumber { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public decimal Qty { get; set; }
        }
    }
}
