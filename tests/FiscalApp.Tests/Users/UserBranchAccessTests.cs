/*
 * Grants a new user access branch by branch and warehouse by warehouse, and checks the list
 * queries and ValidateAccessAsync against those grants. It then switches the user to all-branch
 * access and checks that the row grants no longer limit it. The class has a company of its own, so
 * the setup's single warehouse is the only one until a second is added to the same branch.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UserModels;
using Xunit;

namespace FiscalApp.Tests.Users
{
    // Own company: a storekeeper user is added to it.
    public class UserBranchAccessTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public UserBranchAccessTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_user_reaches_only_the_branches_and_warehouses_granted_until_given_all()
        {
            var ctx = _t.SignIn();
            var users = new AppUserRepository(ctx);
            var owner = (await users.GetByIdAsync(_t.Login.TenantAppUserId))!;
            // The storekeeper gets the owner's role, so only the branch and warehouse grants limit
            // what it reaches.
            await users.AddAsync(new AppUser { Name = "Storekeeper", Email = "store@gulftrading.test", Password = "store#2026", RoleId = owner.RoleId, IsActive = true });
            int user = (await users.GetByEmailForAuthAsync("store@gulftrading.test"))!.Id;

            var warehouses = new WarehouseRepository(ctx);
            // Single holds because this class's own company has just the one warehouse made during
            // setup.
            var main = (await warehouses.GetAllAsync()).Single();
            // A second warehouse is added to the same branch and left out of the grants, to show
            // refusal at warehouse level.
            await warehouses.AddAsync(new Warehouse { BranchId = main.BranchId, Code = "WH-2", Name = "Jebel Ali Yard" });
            var yard = (await warehouses.GetAllAsync()).Single(w => w.Code == "WH-2");

            var access = new UserBranchAccessRepository(ctx);
            Assert.Empty(await access.GetAccessibleBranchIdsAsync(user));   // a new user reaches nothing yet
            // AllWarehouses is false on the branch grant, so only the listed warehouse row opens a
            // warehouse; both grants are marked default.
            await access.SaveUserAccessConfigAsync(new UserBranchAccessConfig
            {
                UserId = user,
                BranchGrants = new List<UserBranchAccessRow> { new() { BranchId = main.BranchId, AllWarehouses = false, IsDefault = true } },
                WarehouseGrants = new List<UserWarehouseAccessRow> { new() { BranchId = main.BranchId, WarehouseId = main.Id, IsDefault = true } }
            });

            Assert.Equal(new[] { main.BranchId }, await access.GetAccessibleBranchIdsAsync(user));
            Assert.Equal(new[] { main.Id }, await access.GetAccessibleWarehouseIdsAsync(user));
            Assert.Equal(new[] { main.Id }, (await access.GetAccessibleWarehousesAsync(user, main.BranchId)).Select(w => w.Id));
            // The same branch passes with the granted warehouse but not with the yard, and branch
            // id plus one was never granted.
            Assert.True(await access.ValidateAccessAsync(user, main.BranchId, main.Id));
            Assert.False(await access.ValidateAccessAsync(user, main.BranchId, yard.Id));
            Assert.False(await access.ValidateAccessAsync(user, main.BranchId + 1, null));
            // The saved grants are read back as a config with the one warehouse row.
            var config = await access.GetUserAccessConfigAsync(user);
            Assert.Equal(main.Id, config.WarehouseGrants.Single().WarehouseId);

            // All-branch access with empty grant lists overrides row grants, so the yard becomes
            // reachable.
            await access.SaveUserAccessConfigAsync(new UserBranchAccessConfig
            {
                UserId = user, HasAllBranchAccess = true,
                BranchGrants = new List<UserBranchAccessRow>(), WarehouseGrants = new List<UserWarehouseAccessRow>()
            });
            Assert.True(await access.ValidateAccessAsync(user, main.BranchId, yard.Id));
            // Order() sorts the ids, so the comparison does not depend on the order the query
            // returns them in.
            Assert.Equal(new[] { main.Id, yard.Id }, (await access.GetAccessibleWarehouseIdsAsync(user)).Order());
        }
    }
}
