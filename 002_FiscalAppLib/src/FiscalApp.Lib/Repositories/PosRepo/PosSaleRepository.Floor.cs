/*
 * Serves a POS terminal's dine-in floor: it builds the floor plan of areas, tables and their open
 * orders, opens one table order with its lines and discounts, and takes or releases a per-device
 * edit lock on an order. Each public method opens its own connection and resolves the terminal
 * from its token, and the branch every query is scoped to comes from that device; all but the
 * unlock also check that the user belongs to the terminal. LoadLinesToPayAsync gathers the lines
 * due for payment, runs them through PriceLinesAsync and then restores the prices stored on the
 * order.
 */
using System.Data;

using Dapper;

using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

using MySqlConnector;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
    {
        // Loads an open order and the lines being paid: those of `checkNo` if given, else every line on a check not yet paid.
        private static async Task<(PosOrder Order, List<PricedLine> Main, Dictionary<int, ItemFacts> Facts, List<int> Settled)> LoadLinesToPayAsync(IDbConnection cn, IDbTransaction? transaction, DeviceTerminal device, int orderId, int? checkNo, bool forUpdate)
        {
            // The order is loaded for the device's branch, with forUpdate passed through so
            // callers inside a transaction can hold the row while paying.
            var order = await LoadOpenTableOrderAsync(cn, transaction, orderId, device.BranchId, forUpdate);
            var settled = await SettledChecksAsync(cn, transaction, orderId);
            var lines = (await cn.QueryAsync<PosOrderLine>(
                "SELECT * FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `Status` = 1 ORDER BY `LineNo`;",
                new { Id = orderId }, transaction)).ToList();
            // Any active line still in round zero blocks payment, so every item must be sent
            // before any check can be paid.
            if (lines.Any(l => l.KotRound == 0))
            {
                throw new InvalidOperationException("Send the new items first.");
            }
            // A requested check that already has an invoice is rejected before any filtering
            // happens.
            if (checkNo is int n && settled.Contains(n))
            {
                throw new InvalidOperationException($"Check {n} is already paid.");
            }

            // Only top-level lines are chosen here, on unpaid checks and on checkNo alone when
            // given; e.g. checkNo 2 with settled {1} keeps parentless lines whose CheckNo is 2.
            var mainIds = lines.Where(l => l.ParentLineId == null && !settled.Contains(l.CheckNo) && (checkNo is null || l.CheckNo == checkNo)).Select(l => l.Id).ToHashSet();
            if (mainIds.Count == 0)
            {
                throw new InvalidOperationException(checkNo is null ? "Nothing is left to pay on this order." : $"Check {checkNo} has no items.");
            }

            // Child lines follow their parent into the selection, whatever CheckNo they carry
            // themselves.
            var chosen = lines.Where(l => mainIds.Contains(l.Id) || l.ParentLineId is int p && mainIds.Contains(p)).ToList();
            // Prices are captured before pricing runs, keyed by line id, so they can be put back
            // afterwards.
            var storedPrice = chosen.ToDictionary(l => l.Id, l => l.Price);
            var (main, facts) = await PriceLinesAsync(cn, transaction, device, order.OrderType, chosen);
            // Only top-level lines and their direct children are visited; the stored price
            // replaces whatever price the pricing step left on each matched line.
            foreach (var line in main.Concat(main.SelectMany(m => m.Children)))
            {
                if (storedPrice.TryGetValue(line.Line.Id, out var stored))
                {
                    line.Line.Price = stored;
                }
            }
            // The settled list is returned so the caller need not query it again.
            return (order, main, facts, settled);
        }

        public async Task<PosFloor> GetFloorAsync(string deviceToken, int userId)
        {
            using var cn = DapperConnection();
            // The connection is opened only when it is closed, so an already open one is reused as
            // is.
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            var areas = (await cn.QueryAsync<PosFloorArea>(
                "SELECT `Id`, `Name`, `RegionalName` FROM `TblPosDiningArea` WHERE `BranchId` = @BranchId AND `IsActive` = 1 ORDER BY `SortOrder`, `Name`;",
                new { BranchId = device.BranchId })).ToList();
            var tables = (await cn.QueryAsync<(int Id, int AreaId, string Name, int Seats)>(
                @"
SELECT t.`Id`, t.`AreaId`, t.`Name`, t.`Seats` FROM `TblPosTable` t INNER JOIN `TblPosDiningArea` a ON a.`Id` = t.`AreaId`
WHERE a.`BranchId` = @BranchId AND t.`IsActive` = 1 ORDER BY t.`SortOrder`, t.`Name`;",
                new { BranchId = device.BranchId })).ToList();
            // LockedByName is filled only when another device holds a lock newer than LockSeconds.
            // Total sums each parentless line as Qty × (Price + its children's Qty × Price),
            // skipping checks with a non-cancelled invoice; e.g. qty 2 at 5 with one child at 1
            // gives 2 × (5 + 1) = 12.
            var orders = (await cn.QueryAsync<PosFloorOrder>(
                @"
SELECT o.`Id`, o.`OrderNo`, o.`TableId`, o.`Guests`, o.`Status`, o.`CreatedAt`, u.`Name` AS WaiterName,
       CASE WHEN o.`LockedByDeviceId` IS NOT NULL AND o.`LockedByDeviceId` <> @DeviceId AND o.`LockedAt` > UTC_TIMESTAMP() - INTERVAL @Seconds SECOND
            THEN lu.`Name` END AS LockedByName,
       (SELECT COALESCE(SUM(l.`Qty` * (l.`Price` + COALESCE((SELECT SUM(c.`Qty` * c.`Price`) FROM `TblPosOrderLine` c WHERE c.`ParentLineId` = l.`Id` AND c.`Status` = 1), 0))), 0)
        FROM `TblPosOrderLine` l
        WHERE l.`OrderId` = o.`Id` AND l.`ParentLineId` IS NULL AND l.`Status` = 1
          AND NOT EXISTS (SELECT 1 FROM `TblInvoiceMaster` m WHERE m.`PosOrderId` = o.`Id` AND m.`PosCheckNo` = l.`CheckNo` AND m.`Status` NOT IN @Cancelled)) AS Total
FROM `TblPosOrder` o
LEFT JOIN `TblAppUser` u ON u.`Id` = o.`WaiterUserId`
LEFT JOIN `TblAppUser` lu ON lu.`Id` = o.`LockedByUserId`
WHERE o.`BranchId` = @BranchId AND o.`OrderType` = @Ts AND o.`Status` IN @Open AND o.`TableId` IS NOT NULL
ORDER BY o.`CreatedAt`;",
                new { BranchId = device.BranchId, device.DeviceId, Seconds = LockSeconds, Ts = (int)OrderType.DineIn, Open = OpenStatuses, Cancelled = CancelledInvoice })).ToList();
            // Tables without orders still appear, each carrying an empty order list.
            foreach (var area in areas)
            {
                area.Tables = tables.Where(t => t.AreaId == area.Id).Select(t => new PosFloorTable { Id = t.Id, Name = t.Name, Seats = t.Seats, Orders = orders.Where(o => o.TableId == t.Id).ToList() }).ToList();
            }
            // Areas with no active tables are dropped from the floor.
            return new PosFloor { Areas = areas.Where(a => a.Tables.Any()).ToList() };
        }

        /// <summary>
        /// Returns null when the order is not in this branch or its type is not 2 or 3, and throws
        /// when it is found but no longer open.
        /// </summary>
        public async Task<PosOrder?> OpenTableOrderAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            await RequireRightAsync(userId, AppActivity.POSSale, "sell at the POS");

            var order = await cn.QuerySingleOrDefaultAsync<PosOrder>(
                @"
SELECT o.*, c.`ClientName` AS CustomerName, u.`Name` AS WaiterName, t.`Name` AS TableName, a.`Name` AS AreaName
FROM `TblPosOrder` o
LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
LEFT JOIN `TblAppUser` u ON u.`Id` = o.`WaiterUserId`
LEFT JOIN `TblPosTable` t ON t.`Id` = o.`TableId`
LEFT JOIN `TblPosDiningArea` a ON a.`Id` = t.`AreaId`
WHERE o.`Id` = @Id AND o.`BranchId` = @BranchId AND o.`OrderType` IN (2, 3);",
                new { Id = orderId, device.BranchId });
            if (order == null)
            {
                return null;
            }

            if (!OpenStatuses.Contains((int)order.Status))
            {
                throw new InvalidOperationException($"Order #{order.OrderNo} is no longer open.");
            }

            // The order is returned even when another device holds the lock; that holder's name is
            // set on it instead.
            order.LockedByName = await TryLockAsync(cn, null, orderId, device, userId);
            order.SettledChecks = await SettledChecksAsync(cn, null, orderId);
            order.Discounts = (await cn.QueryAsync<PosOrderDiscount>(
                "\nSELECT od.*, d.`Name` FROM `TblPosOrderDiscount` od INNER JOIN `TblPosDiscount` d ON d.`Id` = od.`DiscountId`\nWHERE od.`OrderId` = @Id ORDER BY od.`Sequence`;",
                new { Id = orderId })).ToList();
            order.Lines = (await cn.QueryAsync<PosOrderLine>(
                "\nSELECT l.*, i.`ItemName` AS Text, i.`RegionalName` AS RegionalText, COALESCE(i.`TypeId`, 0) AS ItemTypeId, COALESCE(i.`DefSalesTaxId`, 0) AS TaxId\nFROM `TblPosOrderLine` l LEFT JOIN `TblItem` i ON i.`ItemId` = l.`ItemId`\nWHERE l.`OrderId` = @Id ORDER BY l.`LineNo`;",
                new { Id = orderId })).ToList();
            // RowVersion is read last, after the lock attempt, as its own scalar query.
            order.RowVersion = await cn.ExecuteScalarAsync<int>("SELECT `RowVersion` FROM `TblPosOrder` WHERE `Id` = @Id;", new { Id = orderId });
            return order;
        }

        public async Task<PosLockResult> LockOrderAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            var lockedBy = await TryLockAsync(cn, null, orderId, device, userId);
            // Locked is true only when TryLockAsync reports no other holder.
            return new PosLockResult { Locked = lockedBy == null, LockedByName = lockedBy };
        }

        public async Task UnlockOrderAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            // Only a lock held by this device is cleared; otherwise the update matches no row and
            // nothing happens, and the user is not checked.
            await cn.ExecuteAsync("UPDATE `TblPosOrder` SET `LockedByUserId` = NULL, `LockedByDeviceId` = NULL, `LockedAt` = NULL WHERE `Id` = @Id AND `BranchId` = @BranchId AND `LockedByDeviceId` = @DeviceId;", new { Id = orderId, device.BranchId, device.DeviceId });
        }
    }
}
