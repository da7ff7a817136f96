/*
 * Reads the fixture's company back through the company repository. The listing shows its Business
 * subscription, and the record carries its secret code and master owner and accepts the owner's
 * password as master password. The access result for the right secret code holds the same
 * connection string as the direct lookup, naming the test database, with the Business plan's flags
 * and limits. A wrong secret code or password is refused.
 */
using FiscalApp.Lib.Repositories.CompanyRep;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    [Collection("tenant")]
    public class TenantRegistryTests
    {
        private readonly TenantFixture _t;
        public TenantRegistryTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Registry_lists_the_company_with_its_plan_and_gives_access_with_the_plan_flags_and_limits()
        {
            CompanyRepository m = _t.Master;
            var listed = (await m.GetAllAsync()).Single(c => c.Id == _t.CompanyId);
            Assert.Equal("Business", listed.CurrentSubscription.PlanName);
            var company = (await m.GetByIdAsync(_t.CompanyId))!;
            Assert.Equal(_t.SecretCode, company.SecretCode);
            Assert.Contains(company.Users, u => u.IsMaster && u.Email == TenantFixture.OwnerEmail);
            // The owner's sign-in password is also the company's master password.
            Assert.True(await m.VerifyMasterPasswordAsync(_t.CompanyId, TenantFixture.OwnerPassword));

            var access = (await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode))!;
            // Both lookups have to return the same connection string, and it has to name this
            // fixture's tenant database.
            Assert.Equal(await m.GetTenantConnectionStringAsync(_t.CompanyId, _t.SecretCode), access.ConnectionString);
            Assert.Contains(_t.TenantDb, access.ConnectionString);
            Assert.True(access.PosEnabled && access.FixedAssetsEnabled && access.PayrollEnabled);
            // Business plan limits as tenant access carries them: 2 branches, 3 users, 2 vans, 10
            // employees.
            Assert.Equal((2, 3, 2, 10), (access.MaxBranchLimit, access.MaxUserLimit, access.MaxVanLimit, access.MaxEmployeeLimit));
        }

        [Fact]
        public async Task A_wrong_secret_code_or_master_password_is_refused()
        {
            CompanyRepository m = _t.Master;
            // A random secret code yields null from both lookups rather than an exception.
            Assert.Null(await m.GetTenantAccessAsync(_t.CompanyId, Guid.NewGuid().ToString()));
            Assert.Null(await m.GetTenantConnectionStringAsync(_t.CompanyId, Guid.NewGuid().ToString()));
            Assert.False(await m.VerifyMasterPasswordAsync(_t.CompanyId, "Not#thePassword"));
        }
    }
}
