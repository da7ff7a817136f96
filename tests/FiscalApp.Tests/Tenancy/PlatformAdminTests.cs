/*
 * Walks the platform admin flow on the master repository. The super user's first password can be
 * set only once. Two regions are made and the fixture's company is placed in the UAE region. A
 * regional admin signs in and has only the UAE region. Region counts and the dashboard, queried
 * with that admin's region ids, show the one company there, while the empty Oman region shows
 * none.
 */
using FiscalApp.Models.CompanyModels;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    [Collection("tenant")]
    public class PlatformAdminTests
    {
        private readonly TenantFixture _t;
        public PlatformAdminTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Super_user_sets_up_a_regional_admin_who_signs_in_and_sees_only_their_region()
        {
            var m = _t.Master;
            // The second call to set the first password throws InvalidOperationException, so the
            // first password cannot be overwritten through this path.
            Assert.True(await m.SuperUserNeedsPasswordAsync());
            var super = await m.SetSuperUserFirstPasswordAsync("Platform Owner", "Super#2026pass");
            Assert.True(super.IsSuperUser);
            Assert.False(await m.SuperUserNeedsPasswordAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => m.SetSuperUserFirstPasswordAsync("Again", "Other#2026pass"));

            var uae = await m.SaveRegionAsync(new AdminRegion { Name = "UAE", IsActive = true });
            var oman = await m.SaveRegionAsync(new AdminRegion { Name = "Oman", IsActive = true });
            var company = (await m.GetByIdAsync(_t.CompanyId))!;
            company.RegionId = uae;
            company.MasterPassword = "";
            await m.UpdateAsync(company);
            // The region set through UpdateAsync is what GetCompanyRegionIdAsync reads back.
            Assert.Equal(uae, await m.GetCompanyRegionIdAsync(_t.CompanyId));

            var adminId = await m.SaveAdminUserAsync(new AdminUser
            {
                Name = "Gulf Desk", Email = "desk@fiscal.test", NewPassword = "Desk#2026pass", IsActive = true, RegionIds = new List<int> { uae }
            });
            // A wrong password yields null rather than an exception.
            Assert.Null(await m.AuthenticateAdminAsync("desk@fiscal.test", "wrong-password"));
            var admin = (await m.AuthenticateAdminAsync("desk@fiscal.test", "Desk#2026pass"))!;
            Assert.Equal(adminId, admin.Id);
            Assert.True(admin.HasUaeRegion);
            // The authenticated admin comes back without its password hash.
            Assert.Null(admin.PasswordHash);
            var active = (await m.GetActiveAdminByIdAsync(adminId))!;
            Assert.Equal(new List<int> { uae }, active.RegionIds);
            Assert.Contains(await m.GetAdminUsersAsync(), a => a.Id == adminId && a.RegionNames == "UAE");
            // The UAE region holds only the fixture's company, so its count is 1.
            Assert.Equal(1, (await m.GetRegionsAsync(active.RegionIds)).Single().CompanyCount);

            // The dashboard filtered to the admin's regions sees one company on a current Business
            // plan, with the monthly revenue asserted as 500.
            var mine = await m.GetDashboardAsync(active.RegionIds);
            Assert.Equal(1, mine.TotalCompanies);
            Assert.Equal(1, mine.WithCurrentPlan);
            Assert.Equal(500, mine.MonthlyRevenue);
            Assert.Contains(mine.ByPlan, p => p.Label == "Business" && p.Count == 1);
            // Filtered to Oman, where no company was placed, the dashboard counts nothing.
            Assert.Equal(0, (await m.GetDashboardAsync(new List<int> { oman })).TotalCompanies);
        }
    }
}
