/*
 * Tests batch dates and packing. Batches take their expiry, best-before and alert dates from the
 * item or from the receipt, and a date edit shifts the whole batch. Packing moves part of a built
 * batch into available stock, consumes packaging, and carries a fractional remainder of packaging
 * forward, and cancelling the packing restores all of it. Figures are checked through the item and
 * packing repositories and through SQL on the ledger, journal and remainder tables.
 */
using Dapper;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    /// <summary>
    /// The xUnit collection named tenant runs its classes one after another and gives them its
    /// shared TenantFixture through the constructor.
    /// </summary>
    [Collection("tenant")]
    public class BatchAndPackingTests
    {
        private readonly TenantFixture _t;
        public BatchAndPackingTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Builds the packing repository on one UnitRepository shared with its ItemRepository.
        /// </summary>
        private static PackingRecordRepository Packing(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            return new PackingRecordRepository(ctx, new ItemRepository(ctx, units), units);
        }

        [Fact]
        public async Task Batches_take_their_dates_from_the_item_or_the_receipt_and_a_date_edit_moves_the_whole_batch()
        {
            var ctx = _t.SignIn();
            var item = await InventorySetup.BatchItemAsync(ctx, "BATCH");
            // A random six-character suffix keeps batch numbers from clashing with earlier runs in
            // the shared company.
            var lot = "L" + Guid.NewGuid().ToString("N")[..6];
            // Ten units at 5 are split into batches of 6 and 4; only -B is given an expiry, so -A
            // must take its dates from the item.
            await StockSetup.ReceiveAsync(ctx, item, 10, 5, batches: new List<BatchAllocation>
            {
                new() { BatchNumber = lot + "-A", Qty = 6 },
                new() { BatchNumber = lot + "-B", Qty = 4, ExpiryDate = DateTime.Today.AddDays(12) }
            });

            var batches = await new ItemRepository(ctx, new UnitRepository(ctx)).GetAvailableBatchesAsync(item.ItemId, 1);
            Assert.Equal(new[] { lot + "-B", lot + "-A" }, batches.Select(b => b.BatchNumber));   // earliest expiry first
            // With -B listed first, index 1 is the -A batch.
            var a = batches[1];
            // -A's dates come from the batch item: expiry in 30 days, best before 5 days earlier,
            // alert 10 days earlier.
            Assert.Equal((6m, DateTime.Today.AddDays(30), DateTime.Today.AddDays(25), DateTime.Today.AddDays(20)), (a.RemainingQty, a.ExpiryDate, a.BestBeforeDate, a.AlertDate));

            // Moves -A's expiry to 8 days out.
            Assert.True(await Packing(ctx).UpdateBatchDatesAsync(item.ItemId, lot + "-A", DateTime.Today.AddDays(8), _t.Login.TenantAppUserId));

            // -A now sorts first, because 8 days is earlier than -B's 12.
            a = (await new ItemRepository(ctx, new UnitRepository(ctx)).GetAvailableBatchesAsync(item.ItemId, 1)).First();
            // Best-before and alert keep the same 5- and 10-day gaps: 8 − 5 = 3 and 8 − 10 = −2,
            // so the alert date is already past.
            Assert.Equal((lot + "-A", DateTime.Today.AddDays(8), DateTime.Today.AddDays(3), DateTime.Today.AddDays(-2)), (a.BatchNumber, a.ExpiryDate, a.BestBeforeDate, a.AlertDate));
        }

        [Fact]
        public async Task Packing_moves_a_built_batch_into_available_stock_at_its_cost_plus_the_packaging_it_uses()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            // four jars made into one batch wait for packing at 6 each
            var (jam, box, package, build, lot) = await InventorySetup.BatchWaitingForPackingAsync(ctx, user);
            var units = new UnitRepository(ctx);
            var packing = Packing(ctx);
            // The whole batch of four jars is waiting in the packing queue.
            Assert.Equal(4m, (await packing.GetPackingQueueAsync(1)).Single(q => q.BatchNumber == lot).RemainingQty);
            // The batch can also be found from the assembly build that made it.
            Assert.Equal(lot, (await packing.GetBatchesForAssembly(build.Id)).Single().BatchNumber);

            // three jars are one and a half boxes: one whole box is used, half a box carried to the next packing of the batch
            var record = new PackingRecord
            {
                ItemId = jam.ItemId, PackageBOMId = package.Id, WarehouseId = 1, BatchNumber = lot, PackedQty = 3, VchDateTime = DateTime.Today, UserIdAdd = user,
                PackingStaffId = await InventorySetup.StaffAsync(ctx, EmployeeType.PackingStaff)
            };
            // FinalizeAsync returns the id under which the packing's ledger and journal rows are
            // filed.
            var id = await packing.FinalizeAsync(record);

            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Worked: the whole box, worth 2, spread over 3 jars adds 2/3 to each jar's cost of 6,
            // giving about 6.6667. Both sides are compared to 4 decimal places.
            Assert.Equal(6m + 2m / 3, Math.Round(await cn.ExecuteScalarAsync<decimal>(
                "SELECT UnitCost FROM TblStockLedger WHERE RefType = 'PackingRecord' AND RefTrId = @id AND ItemId = @ItemId AND Flow = 1", new { id, jam.ItemId }), 4), 4);
            // Only the three packed jars are available; the rest of the batch stays in the queue.
            Assert.Equal(3m, (await new ItemRepository(ctx, units).GetAvailableBatchesAsync(jam.ItemId, 1)).Single().RemainingQty);
            // 4 − 3 = 1 jar is left to pack.
            Assert.Equal(1m, (await packing.GetPackingQueueAsync(1)).Single(q => q.BatchNumber == lot).RemainingQty);
            // The box stock falls from 10 to 9.
            Assert.Equal(9m, await InventorySetup.OnHandAsync(ctx, box.ItemId, 1));
            // Of the one box taken, a half box is held over for the next packing of this batch.
            Assert.Equal(0.5m, await cn.ExecuteScalarAsync<decimal>("SELECT RemainderQty FROM TblPackingRemainder WHERE ItemId = @ItemId AND BatchNumber = @lot", new { jam.ItemId, lot }));
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "PackingRecord", id, StockSetup.Inventory));   // box value moved onto the jam
            // The 2 debited on the jam is the box's value moved onto it.
            Assert.Equal(2m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(DrAmount) FROM TblJournalEntry WHERE RefType = 'PackingRecord' AND RefTrId = @id AND ItemId = @ItemId", new { id, jam.ItemId }));

            // Cancelling needs a reason and the user.
            Assert.True(await packing.CancelAsync(id, "Labels misprinted", user));
            // The cancel puts all four jars back in the queue, returns the box and clears the
            // remainder.
            Assert.Equal(4m, (await packing.GetPackingQueueAsync(1)).Single(q => q.BatchNumber == lot).RemainingQty);
            Assert.Equal(10m, await InventorySetup.OnHandAsync(ctx, box.ItemId, 1));
            Assert.Equal(0m, await cn.ExecuteScalarAsync<decimal>("SELECT RemainderQty FROM TblPackingRemainder WHERE ItemId = @ItemId AND BatchNumber = @lot", new { jam.ItemId, lot }));
        }
    }
}
