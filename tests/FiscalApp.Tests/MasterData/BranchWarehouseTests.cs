/*
 * Tests adding, editing, deactivating and deleting branches and warehouses through their
 * repositories. The first test leaves a single branch in the company. The warehouse test checks
 * that a warehouse is refused a move to another branch and that a further warehouse add is
 * refused. The last test shows that the database will not delete branch 1 while rows still refer
 * to it. RegionAsync supplies the region a new branch needs.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    // Its own company: the plan's second branch slot is used here.
    public class BranchWarehouseTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public BranchWarehouseTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Looks the region up by name and adds it only when it is missing, then reads it back.
        /// Repeated calls with one name therefore reuse a single region.
        /// </summary>
        private static async Task<int> RegionAsync(TenantContext ctx, string name)
        {
            var regions = new RegionRepository(ctx);
            var region = (await regions.GetAllAsync()).FirstOrDefault(r => r.Name == name);
            if (region == null)
            {
                await regions.AddAsync(new Region { CountryId = 784, Name = name });
                region = (await regions.GetAllAsync()).Single(r => r.Name == name);
            }
            return region.Id;
        }

        [Fact]
        public async Task A_branch_is_added_in_a_region_renamed_and_deleted()
        {
            var ctx = _t.SignIn();
            var branches = new BranchRepository(ctx);
            // The code is sent with surrounding spaces, and the read below gets it back trimmed.
            Assert.True(await branches.AddAsync(new Branch { RegionId = await RegionAsync(ctx, "Sharjah"), Code = " BR-SHJ ", Name = "Sharjah Branch", Address = "Al Wahda Street" }));
            var branch = (await branches.GetAllAsync()).Single(b => b.Name == "Sharjah Branch");
            var read = (await branches.GetByIdAsync(branch.Id))!;
            Assert.Equal(("BR-SHJ", "Al Wahda Street"), (read.Code, read.Address));

            branch.Name = "Sharjah Industrial Branch";
            Assert.True(await branches.UpdateAsync(branch));
            Assert.Equal("Sharjah Industrial Branch", (await branches.GetByIdAsync(branch.Id))!.Name);
            // An update that keeps this branch's id and gives it code BR-SHJ and name Dubai Branch
            // is refused with an "already exists" message.
            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => branches.UpdateAsync(new Branch
            {
                Id = branch.Id, RegionId = branch.RegionId, Code = "BR-SHJ", Name = "Dubai Branch"
            }));
            Assert.Contains("already exists", taken.Message);

            Assert.True(await branches.DeleteAsync(branch.Id));
            // Once the new branch is deleted, only one branch is left.
            Assert.Single(await branches.GetAllAsync());
        }

        [Fact]
        public async Task A_warehouse_is_added_to_a_branch_edited_deactivated_and_deleted_but_keeps_its_branch()
        {
            var ctx = _t.SignIn();
            var warehouses = new WarehouseRepository(ctx);
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = 1, Code = "WH-RET", Name = "Returns Store", LocationAddress = "Al Quoz" }));
            var store = (await warehouses.GetAllAsync()).Single(w => w.Name == "Returns Store");
            // A new warehouse reads back as active without the test setting that flag.
            Assert.True(store.IsActive);

            store.Name = "Returns and Repairs Store";
            store.IsVirtual = true;
            Assert.True(await warehouses.UpdateAsync(store));
            Assert.True((await warehouses.GetByIdAsync(store.Id)).IsVirtual);
            Assert.True(await warehouses.ToggleStatusAsync(store.Id, false));
            Assert.False((await warehouses.GetByIdAsync(store.Id)).IsActive);
            // The deactivated warehouse still loads by id but drops out of the active list.
            Assert.DoesNotContain(await warehouses.GetActiveAsync(), w => w.Id == store.Id);

            store.BranchId = 2;
            // Changing BranchId on an existing warehouse is refused with a message that points to
            // a separate move.
            var moved = await Assert.ThrowsAsync<InvalidOperationException>(() => warehouses.UpdateAsync(store));
            Assert.Contains("Move to branch", moved.Message);
            // A further warehouse add under branch 1 is also refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                warehouses.AddAsync(new Warehouse { BranchId = 1, Code = "WH-X", Name = "Dubai Warehouse" }));

            Assert.True(await warehouses.DeleteAsync(store.Id));
            Assert.Null(await warehouses.GetByIdAsync(store.Id));
        }

        [Fact]
        public async Task A_branch_that_still_has_a_warehouse_cannot_be_deleted()
        {
            var ctx = _t.SignIn();
            var refused = await Assert.ThrowsAnyAsync<MySqlException>(() => new BranchRepository(ctx).DeleteAsync(1));
            // 1451 is MySQL's error for deleting a parent row that a foreign key still references,
            // so the refusal comes from the database itself.
            Assert.Equal(1451, refused.Number);
            Assert.NotNull(await new BranchRepository(ctx).GetByIdAsync(1));
        }
    }
}
