/*
 * Checks how roles grant rights to tenant users through a "Clerk" role and user, signed in through
 * the master the way a host does it. The tests cover the rights check and its identity rules,
 * moving users between roles, the right to post a login, the one-day modify right and the seeded
 * rights columns. LogInClerkAsync rewrites the Clerk role's rights on every call but adds the
 * clerk only once, so each test builds on the clerk already present. The ambient RequestIdentity
 * must match the user being checked, which is why tests set it right after signing in.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UserModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Users
{
    // Own company: a second user (the clerk) is added to it.
    public class RoleRightsTests : IClassFixture<TenantFixture>
    {
        private const string ClerkEmail = "clerk@gulftrading.test";
        private const string ClerkPassword = "Clerk#2026";
        private readonly TenantFixture _t;
        public RoleRightsTests(TenantFixture t) => _t = t;

        // The owner gives the "Clerk" role the rights a test needs (adding the role and its user the
        // first time, the user mirrored into the master login), then the clerk signs in through the
        // master and gets the tenant context a host builds. The caller sets RequestIdentity (an async
        // local does not flow back out of this method).
        private async Task<(TenantContext Ctx, int ClerkId)> LogInClerkAsync(params RoleRight[] rights)
        {
            // The owner acts first, because changing roles, adding users and mirroring the login
            // are all done as the owner.
            var ctx = _t.SignIn();
            var roles = new RoleRepository(ctx);
            // The role is found by name, so later calls update the same role instead of adding
            // another.
            var role = (await roles.GetAllAsync()).FirstOrDefault(r => r.RoleName == "Clerk") ?? new Role { RoleName = "Clerk" };
            // The rights list is replaced as a whole, so grants from an earlier call do not carry
            // over.
            role.Rights = rights.ToList();
            // An Id of 0 marks a role not yet saved; the clerk added below takes role.Id as its
            // RoleId.
            if (role.Id == 0) await roles.AddAsync(role);
            else await roles.UpdateAsync(role);

            var users = new AppUserRepository(ctx);
            // The clerk is added and mirrored into the master login only once per fixture, because
            // other tests in this class call this again.
            if (await users.GetByEmailForAuthAsync(ClerkEmail) == null)
            {
                await users.AddAsync(new AppUser { Name = "Clerk", Email = ClerkEmail, Password = ClerkPassword, RoleId = role.Id, IsActive = true });
                var added = (await users.GetByEmailForAuthAsync(ClerkEmail))!;
                // Mirroring is done as the owner, because Posting_a_login_again shows a user
                // management Modify right is needed.
                await _t.Master.SaveUserDataAsync(new CompanyUser
                {
                    CompanyId = _t.CompanyId, TenantAppUserId = added.Id, Email = ClerkEmail, secret_code = _t.SecretCode
                }, _t.Login.TenantAppUserId);
            }

            // The clerk signs in fresh on every call, so the returned id and context match the
            // current state.
            var login = await _t.Master.AuthenticateTenantUserAsync(ClerkEmail, ClerkPassword);
            // Only the connection, the ids and the branch and user limits are copied, so the
            // module flags keep their defaults.
            return (new TenantContext
            {
                ConnectionString = _t.Tenant.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = login.TenantAppUserId,
                MaxBranchLimit = _t.Tenant.MaxBranchLimit, MaxUserLimit = _t.Tenant.MaxUserLimit
            }, login.TenantAppUserId);
        }

        [Fact]
        public async Task A_role_lets_its_users_through_for_the_rights_it_grants_and_no_others()
        {
            // View, Create and Cancel are granted on Customer only.
            var (ctx, clerk) = await LogInClerkAsync(
                new RoleRight { Activity = AppActivity.Customer, ViewRight = true, CreateRight = true, CancelRight = true });
            RequestIdentity.AuthenticatedUserId = clerk;
            var rights = new UserRightsRepository(ctx);

            // CLIENTS with ADD passes on the Customer grant alone, so those names reach the same
            // Customer create right.
            Assert.True(await rights.IsAuthorizedAsync(clerk, AppActivity.CLIENTS, RightType.ADD));
            // See passes on the View grant in the same way.
            Assert.True(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.See));
            // Edit and Delete were not granted, so both are refused.
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.Edit));
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.Delete));
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.Cancel));   // customers cannot be cancelled
            // Vendor is absent from the role, so even View is refused.
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Vendor, RightType.View));

            // a changed role replaces its rights
            (ctx, clerk) = await LogInClerkAsync(new RoleRight { Activity = AppActivity.Vendor, ViewRight = true, ModifyRight = true });
            RequestIdentity.AuthenticatedUserId = clerk;
            rights = new UserRightsRepository(ctx);
            // VENDORS with MODIFY passes on the Vendor ModifyRight, while Customer Create from the
            // first grant is now gone.
            Assert.True(await rights.IsAuthorizedAsync(clerk, AppActivity.VENDORS, RightType.MODIFY));
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.Create));
        }

        [Fact]
        public async Task A_caller_signed_in_as_another_user_or_a_deactivated_user_is_refused()
        {
            var (ctx, clerk) = await LogInClerkAsync(new RoleRight { Activity = AppActivity.Customer, ViewRight = true, CreateRight = true });
            RequestIdentity.AuthenticatedUserId = clerk;
            var rights = new UserRightsRepository(ctx);
            int owner = _t.Login.TenantAppUserId;

            // The check passes only while the user asked about and the ambient identity are both
            // the clerk.
            Assert.True(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.View));
            Assert.False(await rights.IsAuthorizedAsync(owner, AppActivity.Customer, RightType.View));   // the clerk asks in the owner's name
            // With the ambient owner asking for the clerk, the ids again differ and the check is
            // refused.
            RequestIdentity.AuthenticatedUserId = owner;
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.View));
            RequestIdentity.AuthenticatedUserId = null;
            // With no ambient identity, even the owner is refused, although the Admin role holds
            // every right.
            Assert.False(await rights.IsAuthorizedAsync(owner, AppActivity.Customer, RightType.View));

            var users = new AppUserRepository(_t.SignIn());
            // The owner deactivates the clerk; the check then refuses the clerk although the role
            // still grants View.
            await users.ToggleStatusAsync(clerk, false);
            RequestIdentity.AuthenticatedUserId = clerk;
            Assert.False(await rights.IsAuthorizedAsync(clerk, AppActivity.Customer, RightType.View));
            // The clerk is reactivated so the other tests in this class, which reuse it, start
            // from an active user.
            await new AppUserRepository(_t.SignIn()).ToggleStatusAsync(clerk, true);
        }

        [Fact]
        public async Task Users_move_between_roles_but_nobody_changes_their_own()
        {
            // The clerk's context is discarded, because this test acts as the owner.
            var (_, clerk) = await LogInClerkAsync(new RoleRight { Activity = AppActivity.Customer, ViewRight = true });
            var ctx = _t.SignIn();
            var roles = new RoleRepository(ctx);
            var all = await roles.GetAllAsync();
            int admin = all.Single(r => r.RoleName == "Admin").Id, clerkRole = all.Single(r => r.RoleName == "Clerk").Id;
            int owner = _t.Login.TenantAppUserId;

            // The call returns the number of users moved; attaching the clerk to Admin changes the
            // clerk's RoleId.
            Assert.Equal(1, await roles.UpdateMembersAsync(admin, new RoleMembersRequest { AttachUserIds = new List<int> { clerk } }, owner));
            Assert.Equal(admin, (await new AppUserRepository(ctx).GetByIdAsync(clerk))!.RoleId);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                roles.UpdateMembersAsync(admin, new RoleMembersRequest { DetachUserIds = new List<int> { clerk } }, owner));   // nowhere to go
            // The owner is the acting user, and no user may change their own role, so attaching
            // the owner elsewhere is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                roles.UpdateMembersAsync(clerkRole, new RoleMembersRequest { AttachUserIds = new List<int> { owner } }, owner));
            // Detaching with MoveToRoleId gives the clerk somewhere to go, so the move succeeds
            // and counts 1.
            Assert.Equal(1, await roles.UpdateMembersAsync(admin, new RoleMembersRequest { DetachUserIds = new List<int> { clerk }, MoveToRoleId = clerkRole }, owner));
            Assert.Equal(clerkRole, (await new AppUserRepository(ctx).GetByIdAsync(clerk))!.RoleId);
        }

        [Fact]
        public async Task Posting_a_login_again_needs_the_user_management_modify_right()
        {
            var (_, clerk) = await LogInClerkAsync(new RoleRight { Activity = AppActivity.UserManagement, ViewRight = true, CreateRight = true });
            var login = new CompanyUser { CompanyId = _t.CompanyId, TenantAppUserId = clerk, Email = ClerkEmail, secret_code = _t.SecretCode };
            // The second argument is the acting user, and the clerk holds only Create on
            // UserManagement, so posting the login again is refused.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _t.Master.SaveUserDataAsync(login, clerk));

            // The result is discarded; the call only rewrites the Clerk role to hold Modify
            // instead of Create.
            await LogInClerkAsync(new RoleRight { Activity = AppActivity.UserManagement, ViewRight = true, ModifyRight = true });
            Assert.True(await _t.Master.SaveUserDataAsync(login, clerk));
        }

        [Fact]
        public async Task Every_right_and_activity_name_the_code_checks_reaches_a_seeded_rights_column()
        {
            var rights = new UserRightsRepository(_t.SignIn());
            int owner = _t.Login.TenantAppUserId;
            // the owner's Admin role holds every right on every activity (cancel only where a document can be cancelled)
            foreach (var name in Enum.GetNames<RightType>())
                Assert.True(await rights.IsAuthorizedAsync(owner, AppActivity.Invoice, Enum.Parse<RightType>(name)), name);
            // Every activity name, aliases included, must reach a View right that the Admin role
            // holds.
            foreach (var name in Enum.GetNames<AppActivity>())
                Assert.True(await rights.IsAuthorizedAsync(owner, Enum.Parse<AppActivity>(name), RightType.View), name);
        }

        [Fact]
        public async Task ModifyOneDay_lets_a_user_edit_a_document_only_within_a_day()
        {
            // The clerk gets ModifyOneDay instead of the full Modify right on journal vouchers.
            var (ctx, clerk) = await LogInClerkAsync(
                new RoleRight { Activity = AppActivity.JournalVoucher, ViewRight = true, CreateRight = true, ModifyOneDayRight = true });
            RequestIdentity.AuthenticatedUserId = clerk;
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            // The first two non-group accounts each take one side of a balanced voucher: 100 debit
            // and 100 credit.
            var accounts = (await cn.QueryAsync<int>("SELECT `Id` FROM `TblAccount` WHERE `IsGroup` = 0 ORDER BY `Id` LIMIT 2")).ToList();
            var jv = new JournalVoucherMaster
            {
                VchDateTime = DateTime.Today, BranchId = await cn.ExecuteScalarAsync<int>("SELECT MIN(`Id`) FROM `TblBranch`"),
                CurrencyId = await cn.ExecuteScalarAsync<int>("SELECT `CurrencyId` FROM `TblTenantCurrency` WHERE `IsBaseCurrency` = 1"),
                ExchangeRate = 1, Status = JournalVoucherStatus.Draft, Narration = "Accrual", UserIdAdd = clerk,
                Details = new List<JournalVoucherDetail>
                {
                    new() { AccId = accounts[0], DrAmount = 100, LineNo = 1 }, new() { AccId = accounts[1], CrAmount = 100, LineNo = 2 }
                }
            };
            var vouchers = new JournalVoucherRepository(ctx);
            await vouchers.AddAsync(jv);

            jv.Narration = "Accrual, corrected";
            jv.UserIdModify = clerk;
            // Within a day of creation, the one-day right is enough to update.
            Assert.True(await vouchers.UpdateAsync(jv));

            // CreatedAt is moved two days back on the database's UTC clock, past the 24-hour
            // window.
            await cn.ExecuteAsync("UPDATE `TblJournalVoucherMaster` SET `CreatedAt` = UTC_TIMESTAMP() - INTERVAL 2 DAY WHERE `Id` = @Id", new { jv.Id });
            var late = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => vouchers.UpdateAsync(jv));
            Assert.Contains("after 24 hours", late.Message);

            _t.SignIn();   // the owner's role holds the full Modify right
            jv.UserIdModify = _t.Login.TenantAppUserId;
            // The repository still holds the clerk's context, but the ambient identity and
            // UserIdModify are now the owner, and the update passes.
            Assert.True(await vouchers.UpdateAsync(jv));
        }
    }
}
