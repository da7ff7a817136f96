/*
 * Tests that role rights control writes to master data. A clerk with view-only rights is refused
 * when adding an account, an item or a customer, when assigning clients to a group, and when
 * previewing a warehouse merge or branch move. After the role grants item create and warehouse
 * modify rights, adding the item and previewing the merge succeed, but a merge that deletes its
 * source is still refused. LogInClerkAsync changes the role, adds the clerk once, registers the
 * clerk with the master, signs in and builds the clerk's TenantContext. Each time it returns, the
 * test copies the clerk's id into RequestIdentity.
 */
using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UserModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    // Its own company: a second user (the clerk) is added to it.
    public class MasterDataRightsTests : IClassFixture<TenantFixture>
    {
        private const string ClerkEmail = "stores.clerk@gulftrading.test";
        private const string ClerkPassword = "Clerk#2026";
        private readonly TenantFixture _t;
        public MasterDataRightsTests(TenantFixture t) => _t = t;

        // The owner sets the clerk's role to the given rights (adding the role and the clerk the first time),
        // then the clerk signs in through the master; the caller sets RequestIdentity to the returned id.
        private async Task<(TenantContext Ctx, int ClerkId)> LogInClerkAsync(params RoleRight[] rights)
        {
            var ctx = _t.SignIn();
            var roles = new RoleRepository(ctx);
            // The role is found by name or newly made, and an Id of 0 marks it as new. Its rights
            // are replaced as a whole, so the second call drops every right it does not list.
            var role = (await roles.GetAllAsync()).FirstOrDefault(r => r.RoleName == "Stores clerk") ?? new Role { RoleName = "Stores clerk" };
            role.Rights = rights.ToList();
            if (role.Id == 0) await roles.AddAsync(role);
            else await roles.UpdateAsync(role);

            var users = new AppUserRepository(ctx);
            // The clerk is added only when GetByEmailForAuthAsync finds no user. SaveUserDataAsync
            // then links the new tenant user id to the company, with the owner as the acting user.
            if (await users.GetByEmailForAuthAsync(ClerkEmail) == null)
            {
                await users.AddAsync(new AppUser { Name = "Stores clerk", Email = ClerkEmail, Password = ClerkPassword, RoleId = role.Id, IsActive = true });
                await _t.Master.SaveUserDataAsync(new CompanyUser
                {
                    CompanyId = _t.CompanyId, TenantAppUserId = (await users.GetByEmailForAuthAsync(ClerkEmail))!.Id, Email = ClerkEmail, secret_code = _t.SecretCode
                }, _t.Login.TenantAppUserId);
            }

            // The master authenticates the clerk. The new context takes its user id from that
            // login and copies the connection and limits from the fixture's tenant.
            var login = await _t.Master.AuthenticateTenantUserAsync(ClerkEmail, ClerkPassword);
            return (new TenantContext
            {
                ConnectionString = _t.Tenant.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = login.TenantAppUserId,
                MaxBranchLimit = _t.Tenant.MaxBranchLimit, MaxUserLimit = _t.Tenant.MaxUserLimit, FixedAssetsEnabled = _t.Tenant.FixedAssetsEnabled
            }, login.TenantAppUserId);
        }

        private static RoleRight ViewOnly(AppActivity activity) => new() { Activity = activity, ViewRight = true };

        [Fact]
        public async Task A_clerk_who_may_only_view_master_data_cannot_add_or_change_it()
        {
            var ownerCtx = _t.SignIn();
            // Everything the clerk will later touch is created by the owner before the clerk signs
            // in.
            int category = await MasterSetup.CategoryAsync(ownerCtx, "Rights tests");
            var customer = new Client
            {
                TypeCode = 'C', ClientTypeId = 1, ClientName = "Rights test customer", CountryId = 784, CityId = await ClientTests.CityAsync(ownerCtx),
                CurrencyId = 5, IsActive = true, UserIdAdd = _t.Login.TenantAppUserId
            };
            Assert.True(await new ClientRepository(ownerCtx).AddAsync(customer));
            await new ClientGroupRepository(ownerCtx).AddAsync(new ClientGroup { Name = "Rights test group", IsActive = true });
            // Single assumes this is the only client group in this class's tenant.
            int group = (await new ClientGroupRepository(ownerCtx).GetAllAsync()).Single().Id;
            // The first account group returned for type 7 becomes the parent of the clerk's
            // account.
            var expenses = (await new AccountRepository(ownerCtx).GetAccountGroupsAsync(new[] { 7 })).First();

            var (ctx, clerk) = await LogInClerkAsync(ViewOnly(AppActivity.Account), ViewOnly(AppActivity.Items), ViewOnly(AppActivity.Customer),
                ViewOnly(AppActivity.ClientGroup), ViewOnly(AppActivity.Warehouse));
            RequestIdentity.AuthenticatedUserId = clerk;

            var account = new Account { ParentId = expenses.Id, AccTypeId = 7, AccNumber = "699001", AccName = "Clerk's account", UserIdCreated = clerk };
            // Refused adds throw the base Exception with this exact message, while group
            // assignment and the warehouse previews throw UnauthorizedAccessException.
            Assert.Equal("User not authorized!!!", (await Assert.ThrowsAsync<Exception>(() => new AccountRepository(ctx).AddAsync(account))).Message);
            var item = MasterSetup.Product(ctx, category, "RT-1", "Clerk's item");
            Assert.Equal("User not authorized!!!", (await Assert.ThrowsAsync<Exception>(() => new ItemRepository(ctx, new UnitRepository(ctx)).AddAsync(item))).Message);
            var another = new Client
            {
                TypeCode = 'C', ClientTypeId = 1, ClientName = "Clerk's customer", CountryId = 784, CityId = customer.CityId, CurrencyId = 5, IsActive = true, UserIdAdd = clerk
            };
            Assert.Equal("User not authorized!!!", (await Assert.ThrowsAsync<Exception>(() => new ClientRepository(ctx).AddAsync(another))).Message);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ClientGroupRepository(ctx).AssignClientsAsync(group, new List<int> { customer.Id }, clerk));
            // Warehouse 1 serves as both source and target, since only the rights check is under
            // test.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new WarehouseMergeRepository(ctx).PreviewAsync(1, 1, clerk));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                new WarehouseBranchMoveRepository(ctx, new UserBranchAccessRepository(ctx)).PreviewAsync(1, 1, clerk));

            // the same clerk once the role grants adding items and changing (not deleting) warehouses
            (ctx, clerk) = await LogInClerkAsync(new RoleRight { Activity = AppActivity.Items, ViewRight = true, CreateRight = true },
                new RoleRight { Activity = AppActivity.Warehouse, ViewRight = true, ModifyRight = true });
            RequestIdentity.AuthenticatedUserId = clerk;
            item.UserIdAdd = clerk;
            // The item object that was refused earlier is now added, with the clerk recorded as
            // its creator.
            Assert.True(await new ItemRepository(ctx, new UnitRepository(ctx)).AddAsync(item));
            var merges = new WarehouseMergeRepository(ctx);
            Assert.NotNull(await merges.PreviewAsync(1, 1, clerk));
            // Modify rights are enough for a preview, but a merge with DeleteSource needs the
            // delete right, and the message tells the user to untick 'Delete'.
            var delete = await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                merges.MergeAsync(new WarehouseMergeRequest { SourceWarehouseId = 1, TargetWarehouseId = 1, DeleteSource = true, UserId = clerk }));
            Assert.Contains("Untick 'Delete'", delete.Message);
        }
    }
}
