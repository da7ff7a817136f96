/*
 * Tests three stock documents in the shared tenant company: a count sheet, an inventory request
 * turned into a two-step stock transfer, and internal usage with its cancellation. Each test
 * creates a fresh item, receives known stock into warehouse 1, runs the document through its
 * repository and checks the stock ledger with OnHandAsync and the journal with NetAsync. The
 * transfer test depends on order: the request is saved before the transfer that names it, and
 * acceptance comes after the in-transit checks. The clearing and usage account Ids are read from
 * the preference row, so the checks follow the company's configuration.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    /// <summary>
    /// Shares the tenant collection's fixture with the other inventory tests, so they run one at a
    /// time in the same company.
    /// </summary>
    [Collection("tenant")]
    public class StockMovementTests
    {
        private readonly TenantFixture _t;
        public StockMovementTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_count_sheet_lists_the_warehouses_stock_with_its_system_quantity_and_renders_to_html()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "COUNT");
            await StockSetup.ReceiveAsync(ctx, item, 7, 4);

            // The sheet is limited to the category StockSetup files its items under, shows system
            // quantities and sorts by item code.
            var sheet = await new StockCountSheetRepository(ctx, new UserBranchAccessRepository(ctx)).GetAsync(new StockCountSheetRequest
            {
                WarehouseId = 1, UserId = _t.Login.TenantAppUserId, CategoryIds = new List<int> { await StockSetup.CategoryAsync(ctx) },
                ShowSystemQty = true, SortBy = StockCountSheetSort.ItemCode
            });

            // The system quantity equals the 7 units just received.
            Assert.Equal(7m, sheet.Lines.Single(l => l.ItemId == item.ItemId).SystemQty);
            Assert.Equal("Stock tests", sheet.CategoryFilter);
            // The two strings are only header text for the page; the check is that the item's code
            // reaches the HTML.
            var html = StockCountSheetHtmlBuilder.Build(sheet, "Gulf Trading LLC", "Dubai");
            Assert.Contains(item.ItemCode, html);
        }

        [Fact]
        public async Task An_inventory_request_becomes_a_transfer_that_holds_stock_in_transit_until_the_destination_accepts_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "TRANSFER");
            // 10 units at 6 each into warehouse 1.
            await StockSetup.ReceiveAsync(ctx, item, 10, 6);
            var shop = await InventorySetup.NewWarehouseAsync(ctx, "Shop");

            var requests = InventorySetup.Requests(ctx);
            // The shop, as the requesting warehouse, asks warehouse 1, the target, for 4 units.
            var request = new InventoryRequestMaster
            {
                VchDateTime = DateTime.Today, RequestingBranchId = 1, RequestingWarehouseId = shop.Id, TargetBranchId = 1, TargetWarehouseId = 1,
                Note = "Shelf refill", UserIdAdd = user,
                Details = new List<InventoryRequestDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, RequestedQty = 4 } }
            };
            Assert.True(await requests.AddAsync(request));
            // The new request is pending at the target warehouse, the one that must supply it.
            Assert.Contains(await requests.GetPendingForWarehouseAsync(1), r => r.Id == request.Id);

            var transfers = InventorySetup.Transfers(ctx);
            // The transfer runs opposite to the request, from warehouse 1 to the shop, and is
            // linked to it through SourceRequestId.
            var transfer = new StockTransferMaster
            {
                VchDateTime = DateTime.Today, SourceBranchId = 1, SourceWarehouseId = 1, DestBranchId = 1, DestWarehouseId = shop.Id,
                SourceRequestId = request.Id, Note = "Shelf refill", UserIdAdd = user,
                Details = new List<StockTransferDetail> { new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, Qty = 4, TrackingMethod = item.TrackingMethod, BatchAllocations = new() } }
            };
            Assert.True(await transfers.AddAsync(transfer));

            // in transit: gone from the source, not yet at the destination, its value on the clearing account
            Assert.Equal((6m, 0m), (await InventorySetup.OnHandAsync(ctx, item.ItemId, 1), await InventorySetup.OnHandAsync(ctx, item.ItemId, shop.Id)));
            // Saving the transfer marks the linked request Converted.
            Assert.Equal(InventoryRequestStatus.Converted, (await requests.GetByIdAsync(request.Id))!.Status);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            var clearing = await cn.ExecuteScalarAsync<int>("SELECT AccIdInterBranchClearing FROM TblPreference WHERE Id = 1");
            // 4 units × 6 = 24 moves from the inventory account to the clearing account while the
            // stock is in transit.
            Assert.Equal(24m, await InventorySetup.NetAsync(ctx, "StockTransfer", transfer.Id, clearing));
            Assert.Equal(-24m, await InventorySetup.NetAsync(ctx, "StockTransfer", transfer.Id, StockSetup.Inventory));

            Assert.True(await transfers.AcceptAsync(transfer.Id, user));

            Assert.Equal((6m, 4m), (await InventorySetup.OnHandAsync(ctx, item.ItemId, 1), await InventorySetup.OnHandAsync(ctx, item.ItemId, shop.Id)));
            // Inbound rows at the shop carry the source cost: 4 × 6 = 24.
            Assert.Equal(24m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(BaseQty * UnitCost) FROM TblStockLedger WHERE RefType = 'StockTransfer' AND RefTrId = @Id AND Flow = 1 AND WarehouseId = @W", new { transfer.Id, W = shop.Id }));
            // After acceptance both accounts net to zero for this transfer: clearing is credited
            // back and inventory debited with the received value.
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "StockTransfer", transfer.Id, clearing));
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "StockTransfer", transfer.Id, StockSetup.Inventory));
            Assert.Equal(StockTransferStatus.Accepted, (await transfers.GetByIdAsync(transfer.Id))!.Status);
        }

        [Fact]
        public async Task Internal_usage_issues_stock_at_cost_to_the_usage_account_and_its_cancel_returns_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "USAGE");
            await StockSetup.ReceiveAsync(ctx, item, 10, 3);
            var units = new UnitRepository(ctx);
            // One UnitRepository is shared with the item repository, as the other setup helpers
            // do.
            var usages = new InventoryUsageRepository(ctx, new ItemRepository(ctx, units), units);

            var usage = new InventoryUsageMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, Status = InventoryUsageStatus.Posted, Note = "Damaged in store", UserIdAdd = user,
                Details = new List<InventoryUsageDetail> { new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, Qty = 4, TrackingMethod = item.TrackingMethod, BatchAllocations = new() } }
            };
            Assert.True(await usages.AddAsync(usage));

            // 10 − 4 = 6 left on hand.
            Assert.Equal(6m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            var usageAcc = await cn.ExecuteScalarAsync<int>("SELECT AccIdInventoryUsage FROM TblPreference WHERE Id = 1");
            // 4 units at 3 cost 12, debited to the usage account and credited to inventory.
            Assert.Equal(12m, await InventorySetup.NetAsync(ctx, "InventoryUsage", usage.Id, usageAcc));
            Assert.Equal(-12m, await InventorySetup.NetAsync(ctx, "InventoryUsage", usage.Id, StockSetup.Inventory));
            Assert.Equal(12m, (await usages.GetByIdAsync(usage.Id))!.Details.Single().Cost);

            // Cancelling reverses both postings: the 4 units come back, giving 10 on hand, and the
            // usage account nets to zero.
            Assert.True(await usages.CancelAsync(usage.Id, "Found undamaged", user));
            Assert.Equal(10m, await InventorySetup.OnHandAsync(ctx, item.ItemId, 1));
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "InventoryUsage", usage.Id, usageAcc));
        }
    }
}
