/*
 * Tests bills of materials, assembly requests and builds in the shared tenant company, each test
 * making its own kit, frame and glass items through KitAsync. KitAsync receives stock at known
 * costs and saves a one-kit BOM costing 2 × 4 + 1 × 7 = 15; NewBuild turns a read-back BOM into a
 * build of those lines times a multiplier, with actual quantities equal to the BOM quantities.
 * Builds constructs a fresh BuildAssemblyRepository on every call, so state carries between steps
 * only through the database. Assertions compare repository results with quantities and values read
 * from the stock ledger and journal.
 */
using Dapper;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    /// <summary>
    /// Tests in one xUnit collection share a single TenantFixture and do not run in parallel, so
    /// they post into the same company.
    /// </summary>
    [Collection("tenant")]
    public class ProductionTests
    {
        private readonly TenantFixture _t;
        public ProductionTests(TenantFixture t) => _t = t;

        // A kit made of two frames and one glass pane, both in stock at a cost.
        private async Task<(Item Kit, Item Frame, Item Glass, BOMMaster Bom)> KitAsync(TenantContext ctx)
        {
            var frame = await StockSetup.NewItemAsync(ctx, "FRAME");
            var glass = await StockSetup.NewItemAsync(ctx, "GLASS");
            var kit = await StockSetup.NewItemAsync(ctx, "KIT", configure: i => i.TypeId = ItemType.InventoryAssembly);
            // Stock to build from: 20 frames at 4 and 10 glass panes at 7, all in warehouse 1.
            await StockSetup.ReceiveAsync(ctx, frame, 20, 4);
            await StockSetup.ReceiveAsync(ctx, glass, 10, 7);
            var bom = new BOMMaster
            {
                Code = kit.ItemCode, Name = "Window kit", Description = "", ItemToProduceId = kit.ItemId, UnitId = kit.BaseUnitId, Qty = 1,
                BOMType = BOMType.Production, UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<BOMDetail>
                {
                    new() { SourceType = BOMLineSourceType.Item, RowItemId = frame.ItemId, UnitId = frame.BaseUnitId, Qty = 2 },
                    new() { SourceType = BOMLineSourceType.Item, RowItemId = glass.ItemId, UnitId = glass.BaseUnitId, Qty = 1 }
                }
            };
            Assert.True(await new BOMRepository(ctx).AddAsync(bom));
            return (kit, frame, glass, bom);
        }

        private static BuildAssemblyRepository Builds(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            // A new repository graph per call; its UnitRepository is shared with its
            // ItemRepository.
            return new BuildAssemblyRepository(ctx, new BOMRepository(ctx), new ItemRepository(ctx, units), units);
        }

        // A build of the BOM's materials times the multiplier, assembled at once.
        private BuildAssemblyMaster NewBuild(BOMMaster bom, decimal multiplier, int staffId, int? requestId = null) => new()
        {
            ProductionStaffId = staffId,
            VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, ItemToProduceId = bom.ItemToProduceId, BOMId = bom.Id, AssemblyRequestId = requestId,
            Multiplier = multiplier, OutputUnitId = bom.UnitId, OutputQty = bom.Qty * multiplier, Status = BuildAssemblyStatus.Assembled, Note = "",
            UserIdAdd = _t.Login.TenantAppUserId,
            Details = bom.Details.Select(d => new BuildAssemblyDetail
            {
                ItemId = d.RowItemId!.Value, ItemName = d.RowItemName ?? "", UnitId = d.UnitId, BOMQty = d.Qty * multiplier, ActualQty = d.Qty * multiplier,
                TrackingMethod = InventoryTrackingMethod.None, BatchAllocations = new()
            }).ToList()
        };

        [Fact]
        public async Task A_bill_of_materials_is_read_back_costed_from_stock_and_copied_to_another_assembly_item()
        {
            var ctx = _t.SignIn();
            var (kit, frame, _, bom) = await KitAsync(ctx);
            var boms = new BOMRepository(ctx);

            var read = (await boms.GetByCodeAsync(kit.ItemCode))!;
            Assert.Equal(bom.Id, read.Id);
            // Line costs come from the received stock: 2 frames × 4 = 8 and 1 pane × 7 = 7,
            // totalling 15.
            Assert.Equal(new[] { 8m, 7m }, read.BuildLines.Select(l => l.LineCost));
            Assert.Equal(15m, read.TotalCost);
            // A packing BOM of the same item is no recipe: the build still resolves to the production one.
            Assert.True(await boms.AddAsync(new BOMMaster
            {
                Code = kit.ItemCode + "-PK", Name = "Window kit boxed", Description = "", ItemToProduceId = kit.ItemId, UnitId = kit.BaseUnitId, Qty = 1,
                BOMType = BOMType.Packing, UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<BOMDetail> { new() { SourceType = BOMLineSourceType.Item, RowItemId = frame.ItemId, UnitId = frame.BaseUnitId, Qty = 1 } }
            }));
            Assert.Equal(kit.ItemId, (await Builds(ctx).GetApplicableBOMAsync(kit.ItemId))!.ItemToProduceId);

            var twin = await StockSetup.NewItemAsync(ctx, "KIT2", configure: i => i.TypeId = ItemType.InventoryAssembly);
            // The twin is a fresh assembly item, and it must be among the candidates when its item
            // code is passed.
            Assert.Contains(await boms.GetCopyCandidatesAsync(bom.Id, twin.ItemCode), c => c.ItemId == twin.ItemId);
            // One valid target and one not: the frame is an ordinary item, so only the twin gets a
            // copy and the frame is reported in Skipped.
            var copy = await boms.CopyToItemsAsync(bom.Id, new List<int> { twin.ItemId, frame.ItemId }, _t.Login.TenantAppUserId);
            Assert.Equal(1, copy.CreatedCount);
            Assert.Contains(copy.Skipped, s => s.Contains("not an Inventory Assembly item"));
            // The copy carries both component lines of the source BOM.
            Assert.Equal(2, (await boms.GetByCodeAsync(twin.ItemCode))!.Details.Count);
        }

        [Fact]
        public async Task An_assembly_request_shows_its_materials_and_follows_the_build_made_from_it()
        {
            var ctx = _t.SignIn();
            var (kit, frame, _, bom) = await KitAsync(ctx);
            var requests = new AssemblyRequestRepository(ctx, new BOMRepository(ctx));
            var staff = await InventorySetup.StaffAsync(ctx, EmployeeType.Production);
            var request = new AssemblyRequest
            {
                ProductionStaffId = staff,
                VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, ItemToProduceId = kit.ItemId, UnitId = kit.BaseUnitId, Qty = 3, BOMId = bom.Id,
                Priority = AssemblyRequestPriority.High, TargetDate = DateTime.Today.AddDays(2), Status = AssemblyRequestStatus.Posted, Note = "For the showroom",
                UserIdAdd = _t.Login.TenantAppUserId
            };
            // AddAsync returns a number here rather than a flag; a positive value counts as
            // success, and request.Id is used afterwards as the saved request's key.
            Assert.True(await requests.AddAsync(request) > 0);
            Assert.Contains(await requests.GetOpenForWarehouseAsync(1), r => r.Id == request.Id);
            var materials = await requests.GetMaterialsAsync(request, new List<int> { 1 });
            // Three kits against a BOM that makes one gives a multiplier of 3, so frames needed
            // are 2 × 3 = 6, set against the 20 in warehouse 1.
            Assert.Equal(3m, materials.Multiplier);
            var frames = materials.Rows.Single(r => r.ItemId == frame.ItemId);
            Assert.Equal((6m, 20m), (frames.RequiredQty, frames.ProductionWarehouseQty));

            // NewBuild gets the BOM as read back from the repository, and the request Id links the
            // build to the request.
            var build = NewBuild((await new BOMRepository(ctx).GetByIdAsync(bom.Id))!, 3, staff, request.Id);
            Assert.True(await Builds(ctx).AddAsync(build));
            // Saving a linked build moves the request to Produced; cancelling that build below
            // returns it to Posted.
            Assert.Equal(AssemblyRequestStatus.Produced, (await requests.GetByIdAsync(request.Id))!.Status);

            Assert.True(await Builds(ctx).CancelAsync(build.Id, "Wrong glass", _t.Login.TenantAppUserId));
            Assert.Equal(AssemblyRequestStatus.Posted, (await requests.GetByIdAsync(request.Id))!.Status);
            Assert.True(await requests.CancelAsync(request.Id, "Showroom closed", _t.Login.TenantAppUserId));
            // A cancelled request no longer appears among the warehouse's open requests.
            Assert.DoesNotContain(await requests.GetOpenForWarehouseAsync(1), r => r.Id == request.Id);
        }

        [Fact]
        public async Task A_build_consumes_its_components_at_cost_and_receives_the_assembly_at_their_value()
        {
            var ctx = _t.SignIn();
            var (kit, frame, glass, bom) = await KitAsync(ctx);

            // Multiplier 4 draws 2 × 4 = 8 frames and 1 × 4 = 4 panes.
            var build = NewBuild((await new BOMRepository(ctx).GetByIdAsync(bom.Id))!, 4, await InventorySetup.StaffAsync(ctx, EmployeeType.Production));
            Assert.True(await Builds(ctx).AddAsync(build));

            // On hand after the build: frames 20 − 8 = 12, glass 10 − 4 = 6, and the 4 kits
            // received.
            Assert.Equal((12m, 6m, 4m), (await InventorySetup.OnHandAsync(ctx, frame.ItemId, 1), await InventorySetup.OnHandAsync(ctx, glass.ItemId, 1),
                await InventorySetup.OnHandAsync(ctx, kit.ItemId, 1)));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // The kit's inbound ledger row (Flow = 1) carries the component value per kit: 60 / 4
            // = 15.
            Assert.Equal(15m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT UnitCost FROM TblStockLedger WHERE RefType = 'BuildAssembly' AND RefTrId = @Id AND ItemId = @ItemId AND Flow = 1", new { build.Id, kit.ItemId }));
            var saved = (await Builds(ctx).GetByIdAsync(build.Id))!;
            // Component costs are 8 frames × 4 = 32 and 4 panes × 7 = 28, which sum to the 60
            // debited to the kit in the journal below.
            Assert.Equal(new[] { 32m, 28m }, saved.Details.Select(d => d.Cost));
            // kit, frame and glass share the inventory account: the build moves value within it and nets to zero
            Assert.Equal(60m, await cn.ExecuteScalarAsync<decimal>(
                "SELECT SUM(DrAmount) FROM TblJournalEntry WHERE RefType = 'BuildAssembly' AND RefTrId = @Id AND ItemId = @ItemId", new { build.Id, kit.ItemId }));
            Assert.Equal(0m, await InventorySetup.NetAsync(ctx, "BuildAssembly", build.Id, StockSetup.Inventory));
        }
    }
}
