/*
 * Tests what the company's subscription plan allows: a plan without fixed assets and payroll, and
 * a cap on HR employee files. OnPlanAsync assigns a named plan to the fixture's company and then
 * builds the tenant context from freshly read tenant access, so the context's feature flags and
 * limits follow that plan. Both tests change shared plan data. Each puts the Business plan, or its
 * limit, back at the end so the other test finds it as before.
 */
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.HrRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Hr
{
    // Its own company: these tests change its plan and fill the plan's employee slots.
    public class PlanLimitTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public PlanLimitTests(TenantFixture t) => _t = t;

        private static List<int> Branches => EmployeeHrTests.Branches;

        // The tenant context a host builds for the owner (signed in by the test) from the company's current plan.
        private async Task<TenantContext> OnPlanAsync(string planName)
        {
            // Single throws unless exactly one plan has this name.
            var plan = (await _t.Master.GetAllPlansAsync()).Single(p => p.PlanName == planName);
            await _t.Master.AssignSubscriptionPlanToCompanyAsync(_t.CompanyId, new CompanySubscription
            {
                PlanId = plan.Id, StartDate = DateTime.UtcNow.Date.AddDays(-1), EndDate = DateTime.UtcNow.Date.AddYears(1), Status = 1
            });
            // Access is read after the assignment, so it reflects the plan just set; the fixture's
            // secret code is needed to read it.
            var access = (await _t.Master.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode))!;
            return new TenantContext
            {
                ConnectionString = access.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = _t.Login.TenantAppUserId,
                PosEnabled = access.PosEnabled, FixedAssetsEnabled = access.FixedAssetsEnabled, PayrollEnabled = access.PayrollEnabled,
                MaxBranchLimit = access.MaxBranchLimit, MaxUserLimit = access.MaxUserLimit, MaxVanLimit = access.MaxVanLimit, MaxEmployeeLimit = access.MaxEmployeeLimit
            };
        }

        [Fact]
        public async Task A_plan_without_fixed_assets_and_payroll_refuses_asset_items_and_documents_and_hides_the_hr_file_expiries()
        {
            _t.SignIn();
            // The new plan sets only branch and user limits. The test expects it to include
            // neither fixed assets nor payroll.
            await _t.Master.AddSubscriptionPlanAsync(new SubscriptionPlan { PlanName = "Books only", MaxBranchLimit = 1, MaxUserLimit = 3, Price = 200, BillingCycle = 1 });
            var business = await OnPlanAsync("Business");
            var file = await EmployeeHrTests.NewFileAsync(business, "Passport Holder", new DateTime(2026, 1, 1));
            file.Hr.PassportNo = "P7654321";
            file.Hr.PassportExpiryDate = DateTime.Today.AddDays(10);
            var employeeId = await new EmployeeHrRepository(business).SaveFileAsync(file, _t.Login.TenantAppUserId, Branches);
            var expiring = new DocumentExpiryFilter { WithinDays = 30 };
            // On Business, the employee's passport, expiring in 10 days, is among the documents
            // expiring within 30 days.
            Assert.Contains(await new DocumentRecordRepository(business).GetExpiringAsync(expiring, _t.Login.TenantAppUserId, Branches), x => x.OwnerId == employeeId);

            var ctx = await OnPlanAsync("Books only");
            Assert.False(ctx.FixedAssetsEnabled || ctx.PayrollEnabled);
            // Creating an item of the fixed-asset type is refused with the plan message.
            var item = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                StockSetup.NewItemAsync(ctx, "FA", configure: i => { i.TypeId = ItemTypeValues.FixedAsset; i.AssetCategoryId = 1; }));
            Assert.Contains("not included in your subscription plan", item.Message);
            var documents = new DocumentRecordRepository(ctx);
            // Reading fixed-asset documents on this plan is refused as unauthorized, not merely
            // returned empty.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => documents.GetRecordsAsync(DocumentOwnerType.FixedAsset, 1, false, _t.Login.TenantAppUserId, Branches));
            // The same employee's passport no longer appears among expiring documents once payroll
            // is off the plan.
            Assert.DoesNotContain(await documents.GetExpiringAsync(expiring, _t.Login.TenantAppUserId, Branches), x => x.OwnerId == employeeId);

            // Switching back to Business leaves the company on that plan for the other test.
            await OnPlanAsync("Business");
        }

        [Fact]
        public async Task The_plan_refuses_one_hr_employee_too_many_and_one_who_left_frees_the_slot()
        {
            _t.SignIn();
            var plan = (await _t.Master.GetAllPlansAsync()).Single(p => p.PlanName == "Business");
            // Lowering Business to two employees changes the plan itself. The context is therefore
            // built afterwards so it picks up the new limit.
            plan.MaxEmployeeLimit = 2;
            await _t.Master.UpdateSubscriptionPlanAsync(plan);
            var ctx = await OnPlanAsync("Business");
            var files = new EmployeeHrRepository(ctx);
            var user = _t.Login.TenantAppUserId;
            // the other test of this company may have filled one slot already
            var ids = new List<int>();
            // Adds files only until two employees are licensed; with one already counted, a single
            // file is added.
            for (var n = await files.CountLicensedAsync(); n < 2; n++)
                ids.Add(await files.SaveFileAsync(await EmployeeHrTests.NewFileAsync(ctx, $"Slot {n}", new DateTime(2026, 1, 1)), user, Branches));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                await files.SaveFileAsync(await EmployeeHrTests.NewFileAsync(ctx, "One too many", new DateTime(2026, 1, 1)), user, Branches));
            // The refusal message names the limit of 2.
            Assert.Contains("allows 2 employee(s)", refused.Message);

            var leaver = await files.GetFileAsync(ids[0], Branches);
            // A left date in the past stops the employee from counting, which lets the replacement
            // save within the limit.
            leaver.Hr.LeftDate = DateTime.Today.AddDays(-1);
            leaver.Hr.LeftReason = "Resigned";
            await files.SaveFileAsync(leaver, user, Branches);
            await files.SaveFileAsync(await EmployeeHrTests.NewFileAsync(ctx, "Replacement", DateTime.Today), user, Branches);
            // The count stays at 2: the leaver dropped out and the replacement took the slot.
            Assert.Equal(2, await files.CountLicensedAsync());

            // Clears the limit set at the start of this test.
            plan.MaxEmployeeLimit = null;
            await _t.Master.UpdateSubscriptionPlanAsync(plan);
        }
    }
}
