/*
 * Tests stock reset in a company of its own, with one item kept whole in warehouse 1 and another
 * partly sent to a yard warehouse by a transfer left in transit. The reset is first previewed and
 * attempted in Block mode, which must refuse because of that transfer, then run with
 * CloseWithoutStock. The checks cover the result counts, on-hand stock in both warehouses, the
 * transfer status and the journal totals on the inventory, clearing and adjustment accounts.
 */
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Tests.Stock;
using Dapper;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    // Destructive: the reset zeroes whole warehouses, so it runs in a company of its own.
    public class StockResetTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public StockResetTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_stock_reset_zeroes_a_warehouse_at_cost_and_closes_transfers_in_transit_when_told_to()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var kept = await StockSetup.NewItemAsync(ctx, "KEPT");
            var sent = await StockSetup.NewItemAsync(ctx, "SENT");
            // Stock: 10 KEPT at 3 = 30 and 5 SENT at 8 = 40, 70 in all.
            await StockSetup.ReceiveAsync(ctx, kept, 10, 3);
            await StockSetup.ReceiveAsync(ctx, sent, 5, 8);
            var yard = await InventorySetup.NewWarehouseAsync(ctx, "Yard");
            var transfer = new StockTransferMaster
            {
                VchDateTime = DateTime.Today, SourceBranchId = 1, SourceWarehouseId = 1, DestBranchId = 1, DestWarehouseId = yard.Id, Note = "", UserIdAdd = user,
                Details = new List<StockTransferDetail> { new() { ItemId = sent.ItemId, ItemName = sent.ItemName, UnitId = sent.BaseUnitId, Qty = 2, TrackingMethod = sent.TrackingMethod, BatchAllocations = new() } }
            };
            // Sends 2 SENT to the yard and never accepts it, so 2 × 8 = 16 stays in transit.
            Assert.True(await InventorySetup.Transfers(ctx).AddAsync(transfer));
            var reset = new StockResetRepository(ctx, new UserBranchAccessRepository(ctx));

            var preview = await reset.PreviewAsync(new List<int> { 1 }, StockResetTransitMode.Block, user);
            // Warehouse 1 holds 10 × 3 + 3 × 8 = 54.
            Assert.Equal(54m, preview.Warehouses.Single(w => w.WarehouseId == 1).Value);
            Assert.Contains(preview.Blockers, b => b.Contains("in transit"));
            // Block mode refuses to reset while a transfer is in transit.
            await Assert.ThrowsAnyAsync<Exception>(() => reset.ResetAsync(new StockResetRequest { WarehouseIds = new() { 1 }, TransitMode = StockResetTransitMode.Block, UserId = user }));

            var result = await reset.ResetAsync(new StockResetRequest { WarehouseIds = new() { 1 }, TransitMode = StockResetTransitMode.CloseWithoutStock, UserId = user });

            // Two lines zeroed, one per item in warehouse 1, one transfer closed and one
            // adjustment document.
            Assert.Equal((2, 1, 1), (result.LinesZeroed, result.TransfersClosed, result.AdjustmentNos.Count));
            // CloseWithoutStock cancels the transfer without delivering it, so the yard stays at 0
            // as well.
            Assert.Equal((0m, 0m, 0m), (await InventorySetup.OnHandAsync(ctx, kept.ItemId, 1), await InventorySetup.OnHandAsync(ctx, sent.ItemId, 1),
                await InventorySetup.OnHandAsync(ctx, sent.ItemId, yard.Id)));
            Assert.Equal(StockTransferStatus.Cancelled, (await InventorySetup.Transfers(ctx).GetByIdAsync(transfer.Id))!.Status);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // every inventory dirham is gone from the books, to the adjustment account: 54 on hand and 16 in transit
            Assert.Equal(0m, await cn.ExecuteScalarAsync<decimal>("SELECT SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE AccId = @Inventory", new { StockSetup.Inventory }));
            var clearing = await cn.ExecuteScalarAsync<int>("SELECT AccIdInterBranchClearing FROM TblPreference WHERE Id = 1");
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "StockTransfer", transfer.Id, clearing));
            var adjustment = await cn.ExecuteScalarAsync<int>("SELECT AccIdInventoryAdjustment FROM TblPreference WHERE Id = 1");
            // Only rows whose narration mentions a reset are summed: 54 + 16 = 70.
            Assert.Equal(70m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE AccId = @adjustment AND Narration LIKE '%reset%'", new { adjustment }));
        }
    }
}
