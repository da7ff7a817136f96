/*
 * Takes a built batch of jam waiting for packing, packs 3 jars of it today, then checks the
 * production and packing reports of ProductionReportRepository. ItemId and StaffId are changed on
 * the filter between calls, and a fresh filter is built before the packing reports so the staff
 * filter does not carry over.
 */
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.ProductionReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Inventory;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class ProductionReportTests
    {
        private readonly TenantFixture _t;
        public ProductionReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Production_and_packing_reports_show_a_build_its_materials_and_the_jars_packed_and_still_waiting()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            // The helper returns the item, a packaging box, the package BOM, the production build
            // and its batch number.
            var (jam, box, package, build, lot) = await InventorySetup.BatchWaitingForPackingAsync(ctx, user);
            var units = new UnitRepository(ctx);
            var packer = await InventorySetup.StaffAsync(ctx, EmployeeType.PackingStaff);
            // FinalizeAsync records 3 jars packed from the lot by the packing staff member.
            await new PackingRecordRepository(ctx, new ItemRepository(ctx, units), units).FinalizeAsync(new PackingRecord
            {
                ItemId = jam.ItemId, PackageBOMId = package.Id, WarehouseId = 1, BatchNumber = lot, PackedQty = 3, VchDateTime = DateTime.Today, UserIdAdd = user, PackingStaffId = packer
            });
            var filter = new ProductionReportFilter { ItemId = jam.ItemId, FromDate = DateTime.Today, ToDate = DateTime.Today };
            var warehouses = new List<int> { 1 };
            var reports = new ProductionReportRepository(ctx);

            var run = Assert.Single(await reports.GetProductionRegisterAsync(filter, warehouses));
            // 4 units built from 24 of materials gives a unit cost of 6.
            Assert.Equal((build.FullVchNo, 4m, 24m, 6m), (run.FullVchNo, run.OutputQty, run.MaterialCost, run.UnitCost));
            Assert.Equal((1, 4m, 6m), (await reports.GetProductionSummaryAsync(filter, warehouses)).Select(r => (r.Runs, r.OutputQty, r.AverageUnitCost)).Single());
            Assert.Equal((build.ProductionStaffId, 4m), (await reports.GetProductionByStaffAsync(filter, warehouses)).Select(r => (r.StaffId, r.Qty)).Single());
            filter.ItemId = null;
            // Filters by production staff instead of by item.
            filter.StaffId = build.ProductionStaffId;
            Assert.Contains((await reports.GetMaterialConsumptionAsync(filter, warehouses)), r => r.StandardQty == 8 && r.ActualQty == 8 && r.Cost == 24);

            filter = new ProductionReportFilter { ItemId = jam.ItemId, FromDate = DateTime.Today, ToDate = DateTime.Today };
            var packed = Assert.Single(await reports.GetPackingRegisterAsync(filter, warehouses));
            // Packaging cost is rounded to 2 places before comparing.
            Assert.Equal((3m, 6m, 2m, lot), (packed.PackedQty, packed.ProductionUnitCost, Math.Round(packed.PackagingCost, 2), packed.BatchNumber));
            Assert.Equal((packer, 3m), (await reports.GetPackingByStaffAsync(filter, warehouses)).Select(r => (r.StaffId!.Value, r.Qty)).Single());
            // 4 built less 3 packed leaves 1 waiting, still at the production cost of 6.
            Assert.Equal((lot, 1m, 6m), (await reports.GetAwaitingPackingAsync(filter, warehouses)).Select(r => (r.BatchNumber, r.Qty, r.UnitCost)).Single());
            filter.ItemId = null;
            // Packing 3 jars consumed one box.
            Assert.Contains(await reports.GetPackagingConsumptionAsync(filter, warehouses), r => r.ItemId == box.ItemId && r.ConsumedQty == 1);
        }
    }
}
