using Dapper;
using FiscalMigrationTool;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using MySqlConnector;
using Serilog;
using Xunit;

namespace FiscalApp.Tests.Migration
{
    // One migration set-up per test class: its own company made through the library's path (TenantFixture) as the
    // new database, and the sample old database (Data/OldApp.sql) loaded into a scratch MariaDB database that the
    // SQL Server stand-in serves (scripts/start-sqlserver-standin.sh, started by scripts/test.sh).
    public class MigrationFixture : IAsyncLifetime
    {
        /// <summary>
        /// The port comes from the environment; 14330 is used when SQLSERVER_STANDIN_PORT is not
        /// set.
        /// </summary>
        public static readonly string OldServer = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT") ?? "14330");

        public TenantFixture Tenant { get; } = new();
        /// <summary>
        /// A fresh name per fixture, so classes running side by side each get their own old
        /// database.
        /// </summary>
        public string OldDb { get; } = TestDb.NewName("fa_oldapp");

        public virtual async Task InitializeAsync()
        {
            // The tenant must exist first, because Profile reads its database name, user and
            // currencies.
            await Tenant.InitializeAsync();
            TestDb.Create(OldDb);
            using var cn = new MySqlConnection(TestDb.ConnectionString(OldDb));
            await cn.OpenAsync();
            // The whole sample script runs as a single command.
            await new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "OldApp.sql")), cn).ExecuteNonQueryAsync();
        }

        // A profile as the wizard leaves it after the old and new database set-up: old company, new database and the defaults.
        public MigrationProfile Profile(int companyId = 1) => new()
        {
            CustomerName = "Al Noor " + OldDb,
            OldServer = OldServer, OldDatabase = OldDb, OldUser = TestDb.User, OldPassword = TestDb.Password, SourceCompanyId = companyId,
            NewServer = TestDb.Server, NewPort = TestDb.Port, NewDatabase = Tenant.TenantDb, NewUser = TestDb.User, NewPassword = TestDb.Password,
            FiscalAppUserId = Tenant.Login.TenantAppUserId, CountryId = 784,
            BaseCurrencyId = Tenant.Login.TenantCurrencies.Single(c => c.IsBaseCurrency).CurrencyId
        };

        // What the wizard's test run / real run does once the stages and the Keep/Replace answers are known.
        public async Task<(MigrationOutcome Outcome, List<StageResult> Results)> RunAsync(bool dryRun, IEnumerable<string>? stages = null,
            int companyId = 1, Dictionary<string, ExistingDataMode>? existing = null)
        {
            // With no stage list, every stage in the catalog runs, in catalog order.
            var options = Profile(companyId).ToOptions(dryRun, stages ?? StageCatalog.All.Select(s => s.StageName), "unused.log");
            // Keep or Replace answers given by the test override the options' defaults, one stage
            // at a time.
            foreach (var (name, mode) in existing ?? new()) options.ExistingData[name] = mode;
            // The logger has no sinks, so a run writes no log output.
            var orchestrator = new MigrationOrchestrator(options, new LoggerConfiguration().CreateLogger(), StageCatalog.CreateMigrators());
            var results = await orchestrator.RunAsync();
            // Outcome is read after RunAsync has finished, since it describes how the run ended.
            return (orchestrator.Outcome, results);
        }

        public async Task<T> ScalarAsync<T>(string sql)
        {
            // Queries go to the new company's database, not to the old one.
            using var cn = new MySqlConnection(TestDb.ConnectionString(Tenant.TenantDb));
            return await cn.ExecuteScalarAsync<T>(sql);
        }

        public virtual async Task DisposeAsync()
        {
            // The old database is dropped here; the tenant cleans up its own database.
            TestDb.Drop(OldDb);
            await Tenant.DisposeAsync();
        }
    }

    // The master data of company 1 migrated for real, for the opening-balance jobs.
    public sealed class MigratedFixture : MigrationFixture
    {
        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // Commits once for the whole class. The assert makes a failed migration fail the
            // set-up instead of every test.
            var (outcome, _) = await RunAsync(dryRun: false);
            Assert.Equal(MigrationOutcome.Committed, outcome);
        }
    }
}
