/*
 * Tests three rules the inventory jobs depend on. A stock request feeds only one live transfer at
 * a time; cancelling a transfer in transit reverses its stock and inventory journal and reopens
 * the request, while an accepted transfer cannot be accepted again or cancelled. A BOM that uses
 * another BOM expands into that BOM's materials, refuses a cycle, and cannot be deleted while it
 * is in use. A draft usage moves no stock until it is posted, and after posting it can no longer
 * be edited or deleted.
 */
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Tests.Stock;
using Dapper;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    // The rules the inventory jobs rest on.
    [Collection("tenant")]
    public class InventoryRuleTests
    {
        private readonly TenantFixture _t;
        public InventoryRuleTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Builds a transfer of one base-unit line from warehouse 1 to the given warehouse in
        /// branch 1; a non-null requestId links it to a stock request.
        /// </summary>
        private StockTransferMaster Transfer(Item item, int destWarehouseId, decimal qty, int? requestId) => new()
        {
            VchDateTime = DateTime.Today, SourceBranchId = 1, SourceWarehouseId = 1, DestBranchId = 1, DestWarehouseId = destWarehouseId,
            SourceRequestId = requestId, Note = "", UserIdAdd = _t.Login.TenantAppUserId,
            Details = new List<StockTransferDetail> { new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, Qty = qty, TrackingMethod = item.TrackingMethod, BatchAllocations = new() } }
        };

        [Fact]
        public async Task A_request_feeds_one_transfer_at_a_time_a_cancel_in_transit_undoes_it_and_an_accepted_transfer_stays()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "TRR");
            await StockSetup.ReceiveAsync(ctx, item, 10, 5);
            var shop = await InventorySetup.NewWarehouseAsync(ctx, "Kiosk");
            var requests = InventorySetup.Requests(ctx);
            var request = new InventoryRequestMaster
            {
                VchDateTime = DateTime.Today, RequestingBranchId = 1, RequestingWarehouseId = shop.Id, TargetBranchId = 1, TargetWarehouseId = 1, Note = "", UserIdAdd = user,
                Details = new List<InventoryRequestDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, RequestedQty = 3 } }
            };
            // The kiosk asks warehouse 1 for 3 units.
            Assert.True(await requests.AddAsync(request));
            var transfers = InventorySetup.Transfers(ctx);
            var first = Transfer(item, shop.Id, 3, request.Id);
            // The first transfer takes 3 from warehouse 1, leaving 7.
            Assert.True(await transfers.AddAsync(first));

            // A second transfer against the same request is refused while the first is in transit.
            var twice = await Assert.ThrowsAnyAsync<Exception>(() => transfers.AddAsync(Transfer(item, shop.Id, 3, request.Id)));
            Assert.Contains("no longer pending", twice.Message);
            Assert.Equal(7m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));   // the refused transfer moved nothing
            // The request cannot be cancelled either while its transfer is in transit.
            await Assert.ThrowsAnyAsync<Exception>(() => requests.CancelAsync(request.Id, "Not needed", user));

            // Cancelling in transit puts the 3 units back, so warehouse 1 again holds 10.
            Assert.True(await transfers.CancelAsync(first.Id, "Van broke down", user));
            Assert.Equal(10m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The transfer's inventory journal nets to zero after the cancel.
            Assert.Equal(0m, await cn.ExecuteScalarAsync<decimal>("SELECT SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'StockTransfer' AND RefTrId = @Id AND AccId = @Inventory",
                new { first.Id, StockSetup.Inventory }));
            // The request is pending again, which lets the second transfer below go through.
            Assert.Equal(InventoryRequestStatus.Pending, (await requests.GetByIdAsync(request.Id))!.Status);

            var second = Transfer(item, shop.Id, 3, request.Id);
            Assert.True(await transfers.AddAsync(second));
            // Accepting the transfer completes it.
            Assert.True(await transfers.AcceptAsync(second.Id, user));
            Assert.Contains("already been accepted", (await Assert.ThrowsAnyAsync<Exception>(() => transfers.AcceptAsync(second.Id, user))).Message);
            Assert.Contains("Cannot cancel", (await Assert.ThrowsAnyAsync<Exception>(() => transfers.CancelAsync(second.Id, "Too late", user))).Message);
            // 10 − 3 = 7 stay at the source and the kiosk holds 3.
            Assert.Equal((7m, 3m), (await InventorySetup.OnHandAsync(ctx, item.ItemId, 1), await InventorySetup.OnHandAsync(ctx, item.ItemId, shop.Id)));
        }

        [Fact]
        public async Task A_sub_bom_expands_into_its_own_materials_may_not_lead_back_to_its_parent_and_cannot_be_deleted_while_used()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var screw = await StockSetup.NewItemAsync(ctx, "SCREW");
            // Only assembly items are used as BOM outputs here.
            var hinge = await StockSetup.NewItemAsync(ctx, "HINGE", configure: i => i.TypeId = ItemType.InventoryAssembly);
            var door = await StockSetup.NewItemAsync(ctx, "DOOR", configure: i => i.TypeId = ItemType.InventoryAssembly);
            var boms = new BOMRepository(ctx);
            // two hinges come from one build of four screws; a door takes three hinges
            var hinges = new BOMMaster
            {
                Code = hinge.ItemCode, Name = "Hinge pair", Description = "", ItemToProduceId = hinge.ItemId, UnitId = hinge.BaseUnitId, Qty = 2, BOMType = BOMType.Production, UserIdAdd = user,
                Details = new List<BOMDetail> { new() { SourceType = BOMLineSourceType.Item, RowItemId = screw.ItemId, UnitId = screw.BaseUnitId, Qty = 4 } }
            };
            Assert.True(await boms.AddAsync(hinges));
            // The door's line refers to the hinge BOM itself rather than to the hinge item.
            var doors = new BOMMaster
            {
                Code = door.ItemCode, Name = "Door", Description = "", ItemToProduceId = door.ItemId, UnitId = door.BaseUnitId, Qty = 1, BOMType = BOMType.Production, UserIdAdd = user,
                Details = new List<BOMDetail> { new() { SourceType = BOMLineSourceType.BOM, ReferencedBOMId = hinges.Id, UnitId = hinge.BaseUnitId, Qty = 3 } }
            };
            Assert.True(await boms.AddAsync(doors));

            var expanded = (await boms.GetByIdAsync(doors.Id))!.ExpandedLines.Single();
            // Worked: 3 hinges at 2 per build need 1.5 builds, and 1.5 × 4 screws = 6 screws,
            // marked as coming through the sub-BOM.
            Assert.Equal((screw.ItemId, 6m, "Via Sub-BOM"), (expanded.RowItemId, expanded.Qty, expanded.SourceLabel));

            hinges.UserIdModify = user;
            // Pointing the hinge BOM back at the door BOM would make hinge → door → hinge.
            hinges.Details.Add(new BOMDetail { SourceType = BOMLineSourceType.BOM, ReferencedBOMId = doors.Id, UnitId = door.BaseUnitId, Qty = 1 });
            Assert.Contains("circular", (await Assert.ThrowsAnyAsync<Exception>(() => boms.UpdateAsync(hinges))).Message);
            // The failed update left the hinge BOM unchanged, so it is still a component of the
            // door BOM and cannot be deleted.
            Assert.Contains("used as a component", (await Assert.ThrowsAnyAsync<Exception>(() => boms.DeleteAsync(hinges.Id, user))).Message);
            // Deleting the door BOM first frees the hinge BOM to be deleted.
            Assert.True(await boms.DeleteAsync(doors.Id, user));
            Assert.True(await boms.DeleteAsync(hinges.Id, user));
        }

        [Fact]
        public async Task A_draft_usage_moves_no_stock_until_it_is_posted_and_a_posted_one_can_only_be_cancelled()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "USE");
            await StockSetup.ReceiveAsync(ctx, item, 5, 2);
            var units = new UnitRepository(ctx);
            var usages = new InventoryUsageRepository(ctx, new ItemRepository(ctx, units), units);
            var usage = new InventoryUsageMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, Status = InventoryUsageStatus.Draft, Note = "Samples", UserIdAdd = user,
                Details = new List<InventoryUsageDetail> { new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, Qty = 2, TrackingMethod = item.TrackingMethod, BatchAllocations = new() } }
            };
            // Saved as a draft, it leaves all 5 units in stock.
            Assert.True(await usages.AddAsync(usage));
            Assert.Equal(5m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));

            usage.Status = InventoryUsageStatus.Posted;
            usage.UserIdModify = user;
            // Posting through UpdateAsync takes the 2 units: 5 − 2 = 3.
            Assert.True(await usages.UpdateAsync(usage));
            Assert.Equal(3m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));

            // Once posted, the usage refuses further updates and can only be cancelled; deleting
            // is refused too, since only drafts may be deleted.
            Assert.Contains("Cancel it instead", (await Assert.ThrowsAnyAsync<Exception>(() => usages.UpdateAsync(usage))).Message);
            Assert.Contains("Only Draft", (await Assert.ThrowsAnyAsync<Exception>(() => usages.DeleteAsync(usage.Id, user))).Message);
        }
    }
}
