/*
 * Builds the inventory test data and the repository graphs the inventory tests use, then reads
 * results straight from the database. Warehouses, staff and items are created through the real
 * repositories and found again by their unique code, because the add calls only report success.
 * BatchWaitingForPackingAsync chains item setup, receipts, two BOMs and a build into one assembled
 * batch. OnHandAsync and NetAsync skip the repositories and sum stock ledger and journal rows with
 * Dapper, so assertions check what was posted rather than what a repository reports.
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
    // What the inventory tests add to StockSetup: another warehouse of the first branch, production and packing staff,
    // the repositories that take other repositories (built as a host builds them), and stock and journal read-backs.
    public static class InventorySetup
    {
        /// <summary>
        /// Adds a warehouse to branch 1 and returns it with its Id; the random six-character code
        /// keeps codes and names distinct when called many times in one company.
        /// </summary>
        public static async Task<Warehouse> NewWarehouseAsync(TenantContext ctx, string name)
        {
            var warehouses = new WarehouseRepository(ctx);
            var code = "WH-" + Guid.NewGuid().ToString("N")[..6];
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = 1, Code = code, Name = name + " " + code }));
            // AddAsync only returns a flag, so the new row is looked up by code; Single throws if
            // the code was not saved or appears twice.
            return (await warehouses.GetAllAsync()).Single(w => w.Code == code);
        }

        // The company's production or packing staff member (made on first use: the plan limits employees).
        public static async Task<int> StaffAsync(TenantContext ctx, EmployeeType type)
        {
            var employees = new EmployeeRepository(ctx);
            // The code comes from the enum value, so each EmployeeType maps to one reusable staff
            // row rather than a new employee per call.
            var code = "INV-" + (int)type;
            var staff = (await employees.GetActiveAsync()).FirstOrDefault(e => e.Code == code);
            // Only when no active employee has that code is one added; later calls return the same
            // Id.
            if (staff == null)
            {
                Assert.True(await employees.AddAsync(new Employee { Name = type + " staff", Code = code, Email = "", PhoneNo = "", Note = "", EmployeeType = type, IsActive = true }));
                staff = (await employees.GetActiveAsync()).Single(e => e.Code == code);
            }
            return staff.Id;
        }

        // A batch-tracked item whose batches expire 30 days after receipt, best before 5 days and alert 10 days ahead of expiry.
        public static Task<Item> BatchItemAsync(TenantContext ctx, string code, Action<Item>? more = null) => StockSetup.NewItemAsync(ctx, code, configure: i =>
        {
            (i.TrackingMethod, i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount) = (InventoryTrackingMethod.Batch, 30, 5, 10);
            // Runs after the batch defaults, so a caller can override them or set more fields, as
            // BatchWaitingForPackingAsync does for the assembly type and packing flag.
            more?.Invoke(i);
        });

        // Jam made of two fruit (3 each) a jar, packed two jars to a box (2 each): four jars built by the production staff into
        // one batch, waiting for packing at 6 each.
        public static async Task<(Item Jam, Item Box, BOMMaster Package, BuildAssemblyMaster Build, string Lot)> BatchWaitingForPackingAsync(TenantContext ctx, int user)
        {
            var fruit = await StockSetup.NewItemAsync(ctx, "FRUIT");
            var box = await StockSetup.NewItemAsync(ctx, "BOX");
            var jam = await BatchItemAsync(ctx, "JAM", i => (i.TypeId, i.RequiredPacking) = (ItemType.InventoryAssembly, true));
            // Stock to draw from: 20 fruit at 3 and 10 boxes at 2, received before the BOMs and
            // the build that consume them.
            await StockSetup.ReceiveAsync(ctx, fruit, 20, 3);
            await StockSetup.ReceiveAsync(ctx, box, 10, 2);
            var boms = new BOMRepository(ctx);
            var recipe = new BOMMaster
            {
                Code = jam.ItemCode, Name = "Jam", Description = "", ItemToProduceId = jam.ItemId, UnitId = jam.BaseUnitId, Qty = 1, BOMType = BOMType.Production, UserIdAdd = user,
                Details = new List<BOMDetail> { new() { SourceType = BOMLineSourceType.Item, RowItemId = fruit.ItemId, UnitId = fruit.BaseUnitId, Qty = 2 } }
            };
            // Packing BOM of two jars per box; the build does not use it, and it is returned so
            // callers can pack the batch.
            var package = new BOMMaster
            {
                Code = jam.ItemCode + "-PK", Name = "Jam two to a box", Description = "", ItemToProduceId = jam.ItemId, UnitId = jam.BaseUnitId, Qty = 2, BOMType = BOMType.Packing, UserIdAdd = user,
                Details = new List<BOMDetail> { new() { SourceType = BOMLineSourceType.Item, RowItemId = box.ItemId, UnitId = box.BaseUnitId, Qty = 1, RoundDownWhole = true } }
            };
            Assert.True(await boms.AddAsync(recipe));
            Assert.True(await boms.AddAsync(package));

            // Random lot number, returned so callers can find the batch the build creates.
            var lot = "J" + Guid.NewGuid().ToString("N")[..6];
            var units = new UnitRepository(ctx);
            // Multiplier 4 on a one-jar recipe takes 2 × 4 = 8 fruit; at 3 each that is 24, or 6 a
            // jar, and leaves 12 fruit on hand.
            var build = new BuildAssemblyMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, ItemToProduceId = jam.ItemId, BOMId = recipe.Id, Multiplier = 4, OutputUnitId = jam.BaseUnitId,
                OutputQty = 4, Status = BuildAssemblyStatus.Assembled, Note = "", ProductionStaffId = await StaffAsync(ctx, EmployeeType.Production), UserIdAdd = user,
                OutputBatchAllocations = new List<BatchAllocation> { new() { BatchNumber = lot, Qty = 4 } },
                Details = new List<BuildAssemblyDetail> { new() { ItemId = fruit.ItemId, ItemName = fruit.ItemName, UnitId = fruit.BaseUnitId, BOMQty = 8, ActualQty = 8, TrackingMethod = fruit.TrackingMethod, BatchAllocations = new() } }
            };
            // The build repository gets the same BOMRepository that saved the recipe, and one
            // UnitRepository shared with its ItemRepository.
            Assert.True(await new BuildAssemblyRepository(ctx, boms, new ItemRepository(ctx, units), units).AddAsync(build));
            return (jam, box, package, build, lot);
        }

        public static InventoryRequestRepository Requests(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            return new InventoryRequestRepository(ctx, new ItemRepository(ctx, units), units);
        }

        public static StockTransferRepository Transfers(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            // The transfer repository takes branch access and the request repository, since a
            // transfer can be raised from an inventory request.
            return new StockTransferRepository(ctx, new UserBranchAccessRepository(ctx), Requests(ctx), new ItemRepository(ctx, units), units);
        }

        // On-hand base quantity of an item in a warehouse, from the stock ledger.
        public static async Task<decimal> OnHandAsync(TenantContext ctx, int itemId, int warehouseId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Flow signs each ledger row (1 for stock in), so the sum is receipts minus issues in
            // base units; COALESCE turns no rows into 0.
            return await cn.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(Flow * BaseQty), 0) FROM TblStockLedger WHERE ItemId = @itemId AND WarehouseId = @warehouseId", new { itemId, warehouseId });
        }

        // Net debit (Dr - Cr) a document left on an account.
        public static async Task<decimal> NetAsync(TenantContext ctx, string refType, int refTrId, int accId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Positive is a net debit, negative a net credit; a document that never touched the
            // account gives 0, the same as one that balanced on it.
            return await cn.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(DrAmount - CrAmount), 0) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @refTrId AND AccId = @accId", new { refType, refTrId, accId });
        }
    }
}
