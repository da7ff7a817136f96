/*
 * Checks that a role with view and create rights on stock transfers, but no accept right, lets a
 * second user post a transfer and still refuses that user's accept, while the fixture's own login
 * can accept the same transfer. The test builds the role, the user, the user's branch access and
 * the user's master-database link in that order, because each step needs the id made by the one
 * before. It then signs the new user in through master authentication and builds a tenant context
 * for that user by hand. A fresh fixture sign-in finishes the accept.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    // Own company: a storekeeper user is added to it.
    public class TransferRightsTests : IClassFixture<TenantFixture>
    {
        /// <summary>
        /// One email and password pair serves the tenant user row, the master link and the sign-in,
        /// so all three must agree.
        /// </summary>
        private const string KeeperEmail = "keeper@gulftrading.test";
        private const string KeeperPassword = "Keeper#2026";
        private readonly TenantFixture _t;
        public TransferRightsTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_storekeeper_who_may_send_transfers_but_not_accept_them_is_refused_the_accept()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RGT");
            // Receives 5 units of the new item, so the later transfer of 2 has stock to draw on.
            await StockSetup.ReceiveAsync(ctx, item, 5, 3);
            var shop = await InventorySetup.NewWarehouseAsync(ctx, "Counter");
            // Only ViewRight and CreateRight are set on the stock-transfer right, so any accept
            // right keeps the model's default.
            var role = new Role { RoleName = "Storekeeper", Rights = new List<RoleRight> { new() { Activity = AppActivity.StockTransfer, ViewRight = true, CreateRight = true } } };
            await new RoleRepository(ctx).AddAsync(role);
            var users = new AppUserRepository(ctx);
            await users.AddAsync(new AppUser { Name = "Keeper", Email = KeeperEmail, Password = KeeperPassword, RoleId = role.Id, IsActive = true });
            // The new user's id is read back by email, so the access config and the master link
            // can refer to it.
            var keeperId = (await users.GetByEmailForAuthAsync(KeeperEmail))!.Id;
            // Access to all branches with empty grant lists means branch reach is not what limits
            // this user; only the role does.
            await new UserBranchAccessRepository(ctx).SaveUserAccessConfigAsync(new UserBranchAccessConfig
            {
                UserId = keeperId, HasAllBranchAccess = true, BranchGrants = new(), WarehouseGrants = new()
            });
            // Links the tenant user to the company in the master database, which is where
            // AuthenticateTenantUserAsync looks; the last argument is the fixture login's user id.
            await _t.Master.SaveUserDataAsync(new CompanyUser { CompanyId = _t.CompanyId, TenantAppUserId = keeperId, Email = KeeperEmail, secret_code = _t.SecretCode }, _t.Login.TenantAppUserId);

            var login = await _t.Master.AuthenticateTenantUserAsync(KeeperEmail, KeeperPassword);
            // The static request identity and the hand-built context both carry the storekeeper's
            // id, so the repository calls that follow act as that user.
            RequestIdentity.AuthenticatedUserId = login.TenantAppUserId;
            var keeper = new TenantContext { ConnectionString = _t.Tenant.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = login.TenantAppUserId };
            var transfer = new StockTransferMaster
            {
                VchDateTime = DateTime.Today, SourceBranchId = 1, SourceWarehouseId = 1, DestBranchId = 1, DestWarehouseId = shop.Id, Note = "", UserIdAdd = login.TenantAppUserId,
                Details = new List<StockTransferDetail> { new() { ItemId = item.ItemId, ItemName = item.ItemName, UnitId = item.BaseUnitId, Qty = 2, TrackingMethod = item.TrackingMethod, BatchAllocations = new() } }
            };
            Assert.True(await InventorySetup.Transfers(keeper).AddAsync(transfer));
            // The same user who could create the transfer is refused the accept with
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => InventorySetup.Transfers(keeper).AcceptAsync(transfer.Id, login.TenantAppUserId));

            // A new fixture sign-in switches back to the fixture's user before the accept that
            // must succeed.
            ctx = _t.SignIn();
            Assert.True(await InventorySetup.Transfers(ctx).AcceptAsync(transfer.Id, _t.Login.TenantAppUserId));
            // The accept moves the 2 units, so the target warehouse holds exactly 2.
            Assert.Equal(2m, await InventorySetup.OnHandAsync(ctx, item.ItemId, shop.Id));
        }
    }
}
