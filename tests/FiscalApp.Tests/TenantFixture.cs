/*
 * Provisions one company end to end through the library's own calls and gives tests a signed-in
 * owner. InitializeAsync runs in order: it creates fresh master and tenant databases, prepares the
 * master, adds a Business plan and a company on it, links the tenant database and finishes its
 * setup, then reads the secret code and tenant access and signs the owner in. The TenantContext is
 * built from the access record's limits and flags. Tests call SignIn to set the ambient user
 * before using repositories, and DisposeAsync drops both databases.
 */
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using Xunit;

namespace FiscalApp.Tests
{
    // One company provisioned the way a host does it (GUIDE: the library's own path): master database,
    // company with a plan, tenant database set up and finished, tenant access and a signed-in owner.
    public class TenantFixture : IAsyncLifetime
    {
        public const string OwnerEmail = "owner@gulftrading.test";
        public const string OwnerPassword = "Owner#2026pass";

        public string MasterDb { get; } = TestDb.NewName("fa_master");
        public string TenantDb { get; } = TestDb.NewName("fa_tenant");
        public CompanyRepository Master { get; private set; } = null!;
        public int CompanyId { get; private set; }
        public string SecretCode { get; private set; } = "";
        public TenantAccess Access { get; private set; } = null!;
        public TenantLoginData Login { get; private set; } = null!;
        public TenantContext Tenant { get; private set; } = null!;
        public List<string> SetupWarnings { get; private set; } = new();

        /// <summary>
        /// xUnit awaits this once per fixture instance before any test that uses it, and each step
        /// needs an id or a row that an earlier step produced.
        /// </summary>
        public async Task InitializeAsync()
        {
            TestDb.Create(MasterDb);
            TestDb.Create(TenantDb);
            Master = new CompanyRepository(new MasterTenantContext(TestDb.ConnectionString(MasterDb)));
            await Master.OptimizeDb();

            await Master.AddSubscriptionPlanAsync(new SubscriptionPlan
            {
                PlanName = "Business", MaxBranchLimit = 2, MaxUserLimit = 3, Price = 500, BillingCycle = 1,
                EnablePos = true, EnableFixedAssets = true, EnablePayroll = true, MaxVanLimit = 2, MaxEmployeeLimit = 10
            });
            // The plan is read back by name to get its Id for the subscription below.
            var plan = (await Master.GetAllPlansAsync()).Single(p => p.PlanName == "Business");

            CompanyId = await Master.CreateCompanyAsync(NewCompany());
            // The subscription starts yesterday and ends a year out, so it is active on the day
            // the tests run.
            await Master.AssignSubscriptionPlanToCompanyAsync(CompanyId, new CompanySubscription
            {
                PlanId = plan.Id, StartDate = DateTime.UtcNow.Date.AddDays(-1), EndDate = DateTime.UtcNow.Date.AddYears(1), Status = 1
            });
            // The tenant database created empty above is linked here, on the same server and with
            // the same credentials as the master.
            await Master.SetupDatabaseAsync(CompanyId, new DatabaseConnectionInfo
            {
                Server = TestDb.Server, Port = (int)TestDb.Port, Database = TenantDb, User = TestDb.User, Password = TestDb.Password
            });

            // Setup starts from the library's defaults and overrides only the branch and warehouse
            // codes and names that tests look for, such as "Dubai Branch".
            var setup = await Master.GetCompanySetupDataAsync(CompanyId);
            var options = setup.Defaults;
            options.BranchCode = "BR-1";
            options.BranchName = "Dubai Branch";
            options.WarehouseCode = "WH-1";
            options.WarehouseName = "Dubai Warehouse";
            options.Preferences = new SetupPreferences { AmountDecimalPlaces = 2, QtyDecimalPlaces = 2, RateDecimalPlaces = 2, CostingMethod = (int)FiscalApp.Models.CostingMethod.Fifo, AllowBackdatedEntry = true };
            options.EInvoice = new SetupEInvoice { Regime = 0 };
            // This is the hook where a derived fixture adds its own options before setup is
            // finished.
            await CompleteSetupAsync(options);
            // Warnings from finishing setup are kept for tests to inspect instead of failing the
            // fixture.
            SetupWarnings = await Master.FinishSetupAsync(CompanyId, options, 0);

            // GetTenantAccessAsync needs the secret code, and the login mirroring in other tests
            // reuses it.
            SecretCode = (await Master.GetSecretCodeByCompanyIdAsync(CompanyId))!;
            Access = (await Master.GetTenantAccessAsync(CompanyId, SecretCode))!;
            // The owner signs in with the email and password the company was created with.
            Login = await Master.AuthenticateTenantUserAsync(OwnerEmail, OwnerPassword);
            // This is a host-style context: limits and module flags come from the tenant access
            // record, and the user id comes from the login.
            Tenant = new TenantContext
            {
                ConnectionString = Access.ConnectionString, CompanyId = CompanyId, AuthenticatedUserId = Login.TenantAppUserId,
                PosEnabled = Access.PosEnabled, FixedAssetsEnabled = Access.FixedAssetsEnabled, PayrollEnabled = Access.PayrollEnabled,
                MaxBranchLimit = Access.MaxBranchLimit, MaxUserLimit = Access.MaxUserLimit,
                MaxVanLimit = Access.MaxVanLimit, MaxEmployeeLimit = Access.MaxEmployeeLimit
            };
        }

        // A fixture of its own kind (another country, the company's registration and address) overrides these two.
        protected virtual Company NewCompany() => new()
        {
            CompanyName = "Gulf Trading LLC", Email = OwnerEmail, MasterPassword = OwnerPassword, CountryId = 784,
            Address = "Sheikh Zayed Road, Dubai", CompanyVatRegNumber = "100123456700003", BusinessType = "trading"
        };

        /// <summary>
        /// By default this does nothing, and setup finishes with the options set above.
        /// </summary>
        protected virtual Task CompleteSetupAsync(TenantSetupOptions options) => Task.CompletedTask;

        // RequestIdentity flows with the caller's async context: each test signs in on its own flow.
        public TenantContext SignIn()
        {
            // Only the ambient user id changes, so a test that switched to another user calls this
            // to act as the owner again.
            RequestIdentity.AuthenticatedUserId = Login.TenantAppUserId;
            return Tenant;
        }

        public Task DisposeAsync()
        {
            // The tenant database is dropped first, and IF EXISTS in Drop lets a partly built
            // fixture still be cleaned up.
            TestDb.Drop(TenantDb);
            TestDb.Drop(MasterDb);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Classes marked [Collection("tenant")] share one TenantFixture, and so one company, for the
    /// whole collection.
    /// </summary>
    [CollectionDefinition("tenant")]
    public sealed class TenantCollection : ICollectionFixture<TenantFixture> { }
}
