/*
 * Runs on a company of its own through IClassFixture, because these tests change its subscription
 * and fill its plan's branch and user slots. AssignAsync replaces the current subscription with a
 * chosen plan and end date. The tests that change the plan end by assigning the Business plan
 * again, whose limits of 2 branches and 3 users the branch and user tests rely on. Limits are
 * checked at three points: the plan record, the tenant access result and the repositories that
 * refuse one item too many.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UserModels;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    // Its own company: these tests change the subscription and fill the plan's slots.
    public class SubscriptionLimitTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public SubscriptionLimitTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Single throws if there is no plan named Business or more than one.
        /// </summary>
        private async Task<int> BusinessPlanIdAsync() => (await _t.Master.GetAllPlansAsync()).Single(p => p.PlanName == "Business").Id;

        /// <summary>
        /// The start date lies a month back, so only the end date decides whether the subscription
        /// is current or expired.
        /// </summary>
        private Task AssignAsync(int planId, DateTime endDate) =>
            _t.Master.AssignSubscriptionPlanToCompanyAsync(_t.CompanyId, new CompanySubscription
            {
                PlanId = planId, StartDate = DateTime.UtcNow.Date.AddMonths(-1), EndDate = endDate, Status = 1
            });

        [Fact]
        public async Task A_plan_with_add_ons_sets_the_limits_tenant_access_carries()
        {
            var m = _t.Master;
            // A branch limit of 0 and a user limit of -2 are stored as 1, and an unset van limit
            // stays null.
            await m.AddSubscriptionPlanAsync(new SubscriptionPlan { PlanName = "Starter", MaxBranchLimit = 0, MaxUserLimit = -2, Price = 100, BillingCycle = 1 });
            var starter = (await m.GetAllPlansAsync()).Single(p => p.PlanName == "Starter");
            Assert.Equal((1, 1, null), (starter.MaxBranchLimit, starter.MaxUserLimit, starter.MaxVanLimit));
            starter.MaxUserLimit = 4;
            starter.EnablePos = true;
            starter.MaxVanLimit = 1;
            await m.UpdateSubscriptionPlanAsync(starter);
            Assert.Equal(4, (await m.GetPlanByIdAsync(starter.Id)).MaxUserLimit);

            await AssignAsync(starter.Id, DateTime.UtcNow.Date.AddYears(1));
            await m.UpdateSubscriptionAddOnsAsync(_t.CompanyId, new SubscriptionAddOnsRequest { ExtraBranches = 2, ExtraUsers = 1, ExtraVans = 1, ExtraEmployees = 5 });
            var addOns = (await m.GetSubscriptionAddOnsAsync(_t.CompanyId))!;
            // The employee add-on of 5 comes back as 0, while the branch, user and van add-ons
            // keep their values.
            Assert.Equal(("Starter", 2, 1, 1, 0), (addOns.PlanName, addOns.ExtraBranches, addOns.ExtraUsers, addOns.ExtraVans, addOns.ExtraEmployees));

            var access = (await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode))!;
            // Worked limits: branches 1 + 2 = 3, users 4 + 1 = 5, vans 1 + 1 = 2, and the employee
            // limit is -1. POS comes from the plan's flag.
            Assert.Equal((3, 5, 2, -1), (access.MaxBranchLimit, access.MaxUserLimit, access.MaxVanLimit, access.MaxEmployeeLimit));
            Assert.True(access.PosEnabled);
            Assert.False(access.PayrollEnabled);
            var company = (await m.GetByIdAsync(_t.CompanyId))!;
            // The company record carries the same combined branch and user limits as the access
            // result.
            Assert.Equal((3, 5), (company.MaxBranchLimit, company.MaxUserLimit));

            // The Business plan goes back on, so the other tests in this class find its limits.
            await AssignAsync(await BusinessPlanIdAsync(), DateTime.UtcNow.Date.AddYears(1));
        }

        [Fact]
        public async Task An_expired_or_missing_subscription_refuses_tenant_access_and_sign_in()
        {
            var m = _t.Master;
            // An end date of yesterday makes the subscription expired. Access and the connection
            // string then come back null, and sign-in throws an error saying it has expired.
            await AssignAsync(await BusinessPlanIdAsync(), DateTime.UtcNow.Date.AddDays(-1));
            Assert.Null(await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode));
            Assert.Null(await m.GetTenantConnectionStringAsync(_t.CompanyId, _t.SecretCode));
            var expired = await Assert.ThrowsAnyAsync<Exception>(() => m.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, TenantFixture.OwnerPassword));
            Assert.Contains("has expired", expired.Message);

            // With no subscription at all, access is refused in the same way, but the sign-in
            // error's text is not checked.
            await m.RemoveCurrentSubscriptionPlanFromCompanyAsync(_t.CompanyId);
            Assert.Null(await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode));
            Assert.Null(await m.GetTenantConnectionStringAsync(_t.CompanyId, _t.SecretCode));
            await Assert.ThrowsAnyAsync<Exception>(() => m.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, TenantFixture.OwnerPassword));

            // An end date of today still counts as current, and sign-in resolves to this company
            // again.
            await AssignAsync(await BusinessPlanIdAsync(), DateTime.UtcNow.Date);
            Assert.NotNull(await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode));
            Assert.Equal(_t.CompanyId, (await m.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, TenantFixture.OwnerPassword)).CompanyId);
        }

        [Fact]
        public async Task The_plan_refuses_one_branch_too_many()
        {
            var ctx = _t.SignIn();
            var branches = new BranchRepository(ctx);
            // The fixture's company already has one branch, so adding BR-2 fills the Business
            // plan's two slots. BR-3 is refused with a message naming the limit, and the count
            // stays at 2.
            var region = (await _t.Master.AddSetupRegionAsync(_t.CompanyId, new SetupRegionRequest { CountryId = 784, Name = "Abu Dhabi" })).Id;
            Assert.True(await branches.AddAsync(new Branch { RegionId = region, Code = "BR-2", Name = "Abu Dhabi Branch" }));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => branches.AddAsync(new Branch { RegionId = region, Code = "BR-3", Name = "Sharjah Branch" }));
            Assert.Contains("allows 2 branches", refused.Message);
            Assert.Equal(2, (await branches.GetAllAsync()).Count());
        }

        [Fact]
        public async Task The_plan_refuses_one_user_too_many()
        {
            var ctx = _t.SignIn();
            var users = new AppUserRepository(ctx);
            // The clerks take the owner's role.
            var roleId = (await users.GetByIdAsync(_t.Login.TenantAppUserId))!.RoleId;
            AppUser User(int n) => new AppUser { Name = $"Clerk {n}", Email = $"clerk{n}@gulftrading.test", Password = "Clerk#2026", RoleId = roleId, IsActive = true };

            // The owner plus two clerks fill the three licensed users, so the third clerk is
            // refused and the licensed count stays 3.
            Assert.True(await users.AddAsync(User(1)));
            Assert.True(await users.AddAsync(User(2)));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => users.AddAsync(User(3)));
            Assert.Contains("allows 3 user(s)", refused.Message);
            Assert.Equal(3, await users.CountLicensedUsersAsync());
        }
    }
}
