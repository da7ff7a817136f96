/*
 * Exercises the migration tool against the class's shared MigrationFixture. It covers listing the
 * old databases and companies, probing the new schema and its defaults, and a test run that rolls
 * back and writes a report. It also covers a headless run started as a separate process,
 * dependency expansion of picked stages, Keep and Replace of existing accounts, and a real run
 * that stops on errors. Every run here is a dry run or fails before committing. That is why tests
 * can count rows before and after and expect them unchanged, and why none of them leaves data
 * behind for the others.
 */
using System.Diagnostics;
using System.Text.Json;
using Dapper;
using FiscalMigrationTool;
using FiscalMigrationTool.Infrastructure;
using FiscalMigrationTool.Migration;
using FiscalMigrationTool.Ui;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Migration
{
    // Set-up, test runs and the rules a run rests on. Nothing here commits, so the new company stays as provisioned.
    public class MigrationRunTests : IClassFixture<MigrationFixture>
    {
        /// <summary>
        /// The fixture is shared through IClassFixture, so one old database and one tenant serve
        /// every test in this class.
        /// </summary>
        private readonly MigrationFixture _m;
        public MigrationRunTests(MigrationFixture m) => _m = m;

        [Fact]
        public async Task Old_database_set_up_lists_the_source_databases_and_companies()
        {
            var p = _m.Profile();
            // The old database the fixture loaded must appear among the user databases that the
            // profile's old server lists.
            Assert.Contains(_m.OldDb, await OldDb.ListUserDatabasesAsync(p));
            var companies = await OldDb.ListCompaniesAsync(p);
            // Companies render as name plus "(#id)". The sample old database holds two companies,
            // ids 1 and 2, and the assertion fixes the order the list returns them in.
            Assert.Equal(new[] { "Al Noor Office Supplies Co. (#1)", "Al Noor Packaging (Dammam) (#2)" }, companies.Select(c => c.ToString()));
        }

        [Fact]
        public async Task New_database_set_up_finds_the_fiscalapp_tables_and_the_default_user_currency_and_country()
        {
            var p = _m.Profile();
            // The fixture's profile fills both the new-database fields and the defaults, so both
            // flags must be true before a run can be offered.
            Assert.True(p.IsNewDbSet && p.AreDefaultsSet);
            // A count of 4 means each of the four probed tables exists in the current database;
            // LOWER makes the match ignore the case of the table names.
            using var cn = new MySqlConnection(p.BuildNewConnectionString());
            // the wizard's schema probe, then the lists its defaults are picked from
            Assert.Equal(4, await cn.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE()
                AND LOWER(table_name) IN ('tblaccount', 'tblitem', 'tblclient', 'tblappuser')"));
            // Each default the profile carries must be one of the active rows the wizard picks
            // from.
            Assert.Contains(p.FiscalAppUserId, await cn.QueryAsync<int>("SELECT Id FROM TblAppUser WHERE IsActive = 1 ORDER BY IsMaster DESC, Name"));
            Assert.Contains(p.BaseCurrencyId, await cn.QueryAsync<int>("SELECT Id FROM TblCurrency WHERE IsActive = 1 ORDER BY Code"));
            Assert.Contains(p.CountryId, await cn.QueryAsync<int>("SELECT Id FROM TblCountries WHERE IsActive = 1 ORDER BY Name"));
        }

        [Fact]
        public async Task A_test_run_runs_every_stage_rolls_everything_back_and_writes_the_report()
        {
            // Client count taken before the run, so the check afterwards can show that the dry run
            // left TblClient as it was.
            var clients = await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblClient");
            var (outcome, results) = await _m.RunAsync(dryRun: true);

            Assert.Equal(MigrationOutcome.TestRunRolledBack, outcome);
            // With no stage list given, results come back one per stage in catalog order.
            Assert.Equal(StageCatalog.All.Select(s => s.StageName), results.Select(r => r.StageName));
            Assert.All(results, r => Assert.Empty(r.Errors));
            // Seven clients are inserted inside the run, yet the count below still equals the
            // earlier one, because the test run is rolled back.
            Assert.Equal(7, results.Single(r => r.StageName == "Clients").Inserted);
            Assert.Equal(clients, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblClient"));
            // MigrationIdMap is rolled back with everything else, so no rows survive in it.
            Assert.Equal(0, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM MigrationIdMap"));

            // The report goes into reports/ beside the test binary, under a name that starts with
            // the fixture's old database name.
            var report = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "reports")).FullName, _m.OldDb + "_test.txt");
            // The flag after the profile marks the run as a dry run, which is what the "TEST RUN"
            // header checked below depends on.
            ConsoleWizard.WriteReport(report, "run.log", _m.Profile(), true, StageCatalog.All.ToList(), results, outcome, null, TimeSpan.FromSeconds(3));
            var text = File.ReadAllText(report);
            Assert.Contains("TEST RUN (nothing saved)", text);
            Assert.Contains("Result   : TestRunRolledBack", text);
        }

        [Fact]
        public async Task A_headless_run_takes_its_stages_from_the_config_file_and_prints_the_summary()
        {
            // A fresh temporary directory serves as both the working directory and the home of the
            // config file. The relative "--config migration.json" therefore only resolves if the
            // tool looks in its working directory.
            var dir = Directory.CreateTempSubdirectory("fa_headless").FullName;
            var p = _m.Profile();
            // Settings sit under "Migration", with full connection strings built from the profile,
            // DryRun true and only three stages.
            File.WriteAllText(Path.Combine(dir, "migration.json"), JsonSerializer.Serialize(new { Migration = new {
                CustomerName = "Al Noor", OldAppConnectionString = p.BuildOldConnectionString(), NewAppConnectionString = p.BuildNewConnectionString(),
                SourceCompanyId = 1, p.FiscalAppUserId, p.BaseCurrencyId, p.CountryId, DryRun = true, StagesToRun = new[] { "Units", "ItemCategory", "ClientGroup" } } }));

            // the tool as it is started: its own binary, a config path relative to the working directory
            var tool = Process.Start(new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true,
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "FiscalMigrationTool.dll"), "--config", "migration.json" } })!;
            // Standard output is read to the end before waiting for exit, so the child cannot
            // stall on a full output pipe.
            var output = await tool.StandardOutput.ReadToEndAsync();
            await tool.WaitForExitAsync();

            Assert.Equal(0, tool.ExitCode);
            // \s+ lets the pattern span the column padding and line breaks of the summary. Units
            // reads 5 and inserts 4 with 0 skipped, and ItemCategory reads and inserts 5.
            Assert.Matches(@"=== Migration Summary ===\s+Units\s+read=5\s+inserted=4\s+skipped=0\s+errors=0\s+ItemCategory\s+read=5\s+inserted=5", output);
            Assert.Contains("Client Groups: 4 inserted", output);   // each stage logs under its own name
            // DryRun in the config keeps the map empty, just as the in-process test run does.
            Assert.Equal(0, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM MigrationIdMap"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Picked_stages_get_the_stages_they_need_that_are_not_in_the_new_database_yet()
        {
            // Only Items is picked. The dictionary gives row counts already in the new database:
            // five Units.
            var picked = new HashSet<string> { "Items" };
            // The returned list holds only the stages that were added. Units is absent because the
            // new database already has rows of it.
            Assert.Equal(new[] { "Accounts", "TaxTemplates", "ItemCategory" },
                ConsoleWizard.AddDependencies(picked, new Dictionary<string, long> { ["Units"] = 5 }));

            // With an empty count dictionary nothing counts as present, so ItemUnits pulls in its
            // whole chain. The picked set is extended in place, and sorting both sides makes the
            // check ignore order.
            picked = new HashSet<string> { "ItemUnits" };
            ConsoleWizard.AddDependencies(picked, new Dictionary<string, long>());
            Assert.Equal(new[] { "Accounts", "TaxTemplates", "Units", "ItemCategory", "Items", "ItemUnits" }.OrderBy(s => s), picked.OrderBy(s => s));
        }

        [Fact]
        public async Task Existing_rows_are_kept_and_reused_or_replaced_except_those_still_in_use()
        {
            // In the default Keep mode nothing is removed, one existing account is reused and 20
            // are inserted: 21 in all, the old database's account count.
            var (_, keep) = await _m.RunAsync(dryRun: true, new[] { "Accounts" });
            Assert.Equal((0, 1, 20), (keep[0].Removed, keep[0].Reused, keep[0].Inserted));   // "Cash in Hand" uses the chart's own

            var (_, replace) = await _m.RunAsync(dryRun: true, new[] { "Accounts" },
                existing: new() { ["Accounts"] = ExistingDataMode.Replace });
            // Replace removes more than 50 existing rows but still reports some accounts kept
            // because they are in use.
            Assert.True(replace[0].Removed > 50);
            Assert.NotEmpty(replace[0].KeptInUse);   // e.g. accounts the preferences point at
            // Reused plus inserted still totals 21, so every old account lands on either a kept
            // row or a new one.
            Assert.Equal(21, replace[0].Reused + replace[0].Inserted);

            // kept: what the preferences, payment modes and tax templates post to, and the groups above whatever is kept
            using var cn = new MySqlConnection(TestDb.ConnectionString(_m.Tenant.TenantDb));
            // Labels are account number, a space, then the name; the KeptInUse entries must use
            // the same form for the comparison to match.
            const string label = "CONCAT(a.AccNumber, ' ', a.AccName)";
            // Referenced accounts are gathered from four preference columns, each payment mode's
            // default account, and each tax template's receivable and payable accounts.
            var used = await cn.QueryAsync<string>($@"SELECT {label} FROM TblAccount a JOIN TblPreference p ON a.Id IN (p.AccIdReceivable, p.AccIdPayable, p.AccIdOpeningBalanceEquity, p.AccIdAsset)
                UNION SELECT {label} FROM TblAccount a JOIN TblPaymentMode m ON a.Id = m.DefAccId
                UNION SELECT {label} FROM TblAccount a JOIN TblTaxTemplate t ON a.Id IN (t.RecevableAccId, t.PayableAccId)");
            // Both sides are turned into sets, so order and duplicates play no part.
            Assert.Subset(replace[0].KeptInUse.ToHashSet(), used.ToHashSet());
            // Each account is paired with its parent group, both labelled in the same format.
            var parents = await cn.QueryAsync<(string, string)>($"SELECT {label}, CONCAT(g.AccNumber, ' ', g.AccName) FROM TblAccount a JOIN TblAccount g ON g.Id = a.ParentId");
            // Whenever an account is kept, its parent must be kept too. Applied to every kept
            // account, this keeps the whole chain up to the root.
            Assert.All(parents.Where(p => replace[0].KeptInUse.Contains(p.Item1)), p => Assert.Contains(p.Item2, replace[0].KeptInUse));
        }

        [Fact]
        public async Task A_real_run_that_meets_errors_stops_at_that_stage_and_saves_nothing()
        {
            // Account count taken before the run, to show that the failed real run left the
            // accounts untouched.
            var accounts = await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblAccount");
            // Company 2's accounts in the sample data raise errors in the first stage.
            var (outcome, results) = await _m.RunAsync(dryRun: false, companyId: 2);

            Assert.Equal(MigrationOutcome.StoppedOnErrors, outcome);
            // The run stops at the stage with errors, so only one result comes back even though
            // every stage was asked for.
            var accountStage = Assert.Single(results);
            Assert.Equal(4, accountStage.Errors.Count);   // parents missing, in company 1, or a cycle
            Assert.Equal(accounts, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM TblAccount"));
            // Nothing was committed, so the id map stays empty.
            Assert.Equal(0, await _m.ScalarAsync<long>("SELECT COUNT(*) FROM MigrationIdMap"));
        }
    }
}
