/*
 * Runs on a company of its own because the reset empties its tenant database. The test first adds
 * a second branch and checks through TestDatabaseAsync that the database connects, holds the app's
 * tables and belongs to this company. It then shows that a wrong confirmation name or master
 * password stops the reset, while the right ones reset the company to the tables-created step with
 * no branches. Finally it finishes setup again from the setup defaults and signs in as the owner
 * to show the database is usable.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    // Its own company: the reset empties the tenant database.
    public class TenantResetTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public TenantResetTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Reset_empties_the_tenant_database_and_setting_it_up_again_makes_it_usable()
        {
            var m = _t.Master;
            // This extra branch is there so that the zero branch count after the reset shows data
            // was removed.
            var abuDhabi = await m.AddSetupRegionAsync(_t.CompanyId, new SetupRegionRequest { CountryId = 784, Name = "Abu Dhabi" });
            Assert.True(await new BranchRepository(_t.SignIn()).AddAsync(new Branch { RegionId = abuDhabi.Id, Code = "BR-2", Name = "Abu Dhabi Branch" }));
            var check = await m.TestDatabaseAsync(_t.CompanyId, new DatabaseConnectionInfo
            {
                Server = TestDb.Server, Port = (int)TestDb.Port, Database = _t.TenantDb, User = TestDb.User, Password = TestDb.Password
            });
            Assert.True(check.Connected && check.HasFiscalTables && check.BelongsToThisCompany);
            Assert.False(string.IsNullOrEmpty(await m.GetStartingDataConnectionAsync(_t.CompanyId)));

            // A wrong company name and a wrong master password each make the reset throw.
            await Assert.ThrowsAnyAsync<Exception>(() => m.ResetTenantDatabaseAsync(_t.CompanyId,
                new TenantDatabaseResetRequest { ConfirmCompanyName = "Other Company", MasterPassword = TenantFixture.OwnerPassword }));
            await Assert.ThrowsAnyAsync<Exception>(() => m.ResetTenantDatabaseAsync(_t.CompanyId,
                new TenantDatabaseResetRequest { ConfirmCompanyName = "Gulf Trading LLC", MasterPassword = "Not#thePassword" }));
            // The confirmation differs in case and has spaces around it, yet it is accepted, so
            // the name check ignores case and surrounding spaces.
            await m.ResetTenantDatabaseAsync(_t.CompanyId,
                new TenantDatabaseResetRequest { ConfirmCompanyName = " gulf trading llc ", MasterPassword = TenantFixture.OwnerPassword });

            // After the reset the company's setup goes back to the tables-created step.
            Assert.Equal((int)CompanySetupSteps.TablesCreated, (await m.GetByIdAsync(_t.CompanyId))!.SetupStep);
            using (var cn = new MySqlConnection(_t.Tenant.ConnectionString))
                Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblBranch"));

            // Setup is finished from the defaults the master offers, with a new region and city
            // and a branch and warehouse named here. E-invoicing is given regime 0.
            var options = (await m.GetCompanySetupDataAsync(_t.CompanyId)).Defaults;
            var region = await m.AddSetupRegionAsync(_t.CompanyId, new SetupRegionRequest { CountryId = options.CountryId, Name = "Dubai" });
            await m.AddSetupCityAsync(_t.CompanyId, new SetupCityRequest { CountryId = options.CountryId, RegionId = region.Id, Name = "Deira" });
            options.BranchRegionId = region.Id;
            options.BranchCode = "DXB";
            options.BranchName = "Deira Branch";
            options.WarehouseCode = "DXB-W";
            options.WarehouseName = "Deira Warehouse";
            options.EInvoice = new SetupEInvoice { Regime = 0 };
            await m.FinishSetupAsync(_t.CompanyId, options, 0);

            var access = (await m.GetTenantAccessAsync(_t.CompanyId, _t.SecretCode))!;
            var login = await m.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, TenantFixture.OwnerPassword);
            RequestIdentity.AuthenticatedUserId = login.TenantAppUserId;
            // The context is built by hand from the access result, so the plan's branch and user
            // limits apply to the repositories.
            var tenant = new TenantContext
            {
                ConnectionString = access.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = login.TenantAppUserId,
                MaxBranchLimit = access.MaxBranchLimit, MaxUserLimit = access.MaxUserLimit
            };
            var branches = new BranchRepository(tenant);
            // After setup again the only branch is the Deira one, coded DXB.
            var deira = (await branches.GetAllAsync()).Single();
            Assert.Equal("DXB", deira.Code);
            // A second branch is accepted, which shows the reset database works under the plan's
            // branch limit.
            Assert.True(await branches.AddAsync(new Branch { RegionId = deira.RegionId, Code = "AUH", Name = "Abu Dhabi Branch" }));
        }
    }
}
