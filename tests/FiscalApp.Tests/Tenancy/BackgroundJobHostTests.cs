/*
 * Checks what the master repository hands to background jobs. The list of active company
 * connections includes the fixture's set-up company, and that connection alone is enough to read
 * its branches, while a company that has only been created is left out. The job interval reads 15,
 * a zero interval is refused with InvalidOperationException, and a valid save records the name of
 * the admin who made it.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    [Collection("tenant")]
    public class BackgroundJobHostTests
    {
        private readonly TenantFixture _t;
        public BackgroundJobHostTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_job_host_reaches_every_active_company_and_keeps_its_interval_setting()
        {
            // A TenantContext built from just the registry's connection string and company id is
            // enough to read the fixture company's branches, among them one coded BR-1.
            var (companyId, connection) = (await _t.Master.GetActiveCompanyConnectionsAsync()).Single(c => c.CompanyId == _t.CompanyId);
            var branches = await new BranchRepository(new TenantContext { ConnectionString = connection, CompanyId = companyId }).GetAllAsync();
            Assert.Contains(branches, b => b.Code == "BR-1");
            // This company is created without its setup being finished, so it must not appear
            // among the active connections.
            var notSetUp = await _t.Master.CreateCompanyAsync(new Company { CompanyName = "Not Set Up LLC", Email = "later@fiscal.test", MasterPassword = "Later#2026pass", CountryId = 784 });
            Assert.DoesNotContain(await _t.Master.GetActiveCompanyConnectionsAsync(), c => c.CompanyId == notSetUp);

            Assert.Equal(15, (await _t.Master.GetBackgroundJobSettingsAsync()).IntervalMinutes);
            var region = await _t.Master.SaveRegionAsync(new AdminRegion { Name = "Jobs desk", IsActive = true });
            var adminId = await _t.Master.SaveAdminUserAsync(new AdminUser
            {
                Name = "Ops", Email = "ops@fiscal.test", NewPassword = "Ops#2026pass", IsActive = true, RegionIds = new List<int> { region }
            });
            // A zero interval throws, and the save of 30 that follows must then be the value read
            // back.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _t.Master.SaveBackgroundJobSettingsAsync(new BackgroundJobSettings { IntervalMinutes = 0 }, adminId));
            await _t.Master.SaveBackgroundJobSettingsAsync(new BackgroundJobSettings { IntervalMinutes = 30 }, adminId);
            var saved = await _t.Master.GetBackgroundJobSettingsAsync();
            // UpdatedByName comes back as the saving admin's name, "Ops", not as the admin id that
            // was passed in.
            Assert.Equal((30, "Ops"), (saved.IntervalMinutes, saved.UpdatedByName));
        }
    }
}
