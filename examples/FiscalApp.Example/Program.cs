/*
 * Builds the master connection from the first argument, the FISCALAPP_MASTER_DB variable or a
 * local default, then creates both databases and drives CompanyRepository through company, plan,
 * tenant tables and master data. Company creation is skipped when the owner's company already
 * exists, and the two setup stages are skipped once its stored SetupStep has passed them. Tenant
 * access and login then fill one TenantContext, which the account, journal voucher and report
 * repositories share. The voucher has no such guard, so each run posts another one.
 */
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UserModels;
using MySqlConnector;

namespace FiscalApp.Example
{
    // The host's part, start to finish: master database, a company with a plan, its tenant database,
    // tenant access, a signed-in user, one journal voucher and the trial balance it leaves.
    internal static class Program
    {
        /// <summary>
        /// The owner e-mail does double duty: it finds an existing company through GetAllAsync and
        /// is the login name for AuthenticateTenantUserAsync. OwnerPassword is likewise both the
        /// company's MasterPassword and the login password.
        /// </summary>
        private const string OwnerEmail = "owner@example-trading.test";
        private const string OwnerPassword = "Example#2026";

        private static async Task Main(string[] args)
        {
            var master = new MySqlConnectionStringBuilder(args.FirstOrDefault()
                ?? Environment.GetEnvironmentVariable("FISCALAPP_MASTER_DB")
                ?? "Server=127.0.0.1;Port=3306;User ID=fiscal;Password=fiscal;Database=fiscalapp_example;AllowUserVariables=True");
            // The tenant database name is the master's with a suffix; for example,
            // fiscalapp_example gives fiscalapp_example_tenant.
            var tenantDb = master.Database + "_tenant";

            // The library never creates databases: the host's installer does, empty.
            var server = new MySqlConnectionStringBuilder(master.ConnectionString) { Database = "" };
            // Database is blanked so the connection opens at server level before either database
            // exists, and IF NOT EXISTS lets a rerun pass over databases already made.
            using (var cn = new MySqlConnection(server.ConnectionString))
            {
                await cn.OpenAsync();
                foreach (var name in new[] { master.Database, tenantDb })
                    await new MySqlCommand($"CREATE DATABASE IF NOT EXISTS `{name}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", cn).ExecuteNonQueryAsync();
            }

            var companies = new CompanyRepository(new MasterTenantContext(master.ConnectionString));
            await companies.OptimizeDb();

            var company = (await companies.GetAllAsync()).FirstOrDefault(c => c.Email == OwnerEmail);
            if (company == null)
            {
                await companies.AddSubscriptionPlanAsync(new SubscriptionPlan { PlanName = "Standard", MaxBranchLimit = 2, MaxUserLimit = 5, Price = 300, BillingCycle = 1 });
                // The plan's id is found by name after it is added, and Last takes the final
                // match, so if earlier runs left several Standard plans, the last one listed is
                // used.
                var plan = (await companies.GetAllPlansAsync()).Last(p => p.PlanName == "Standard");
                var id = await companies.CreateCompanyAsync(new Company
                {
                    CompanyName = "Example Trading LLC", Email = OwnerEmail, MasterPassword = OwnerPassword, CountryId = 784, Address = "Dubai"
                });
                await companies.AssignSubscriptionPlanToCompanyAsync(id, new CompanySubscription
                {
                    PlanId = plan.Id, StartDate = DateTime.UtcNow.Date, EndDate = DateTime.UtcNow.Date.AddYears(1), Status = 1
                });
                company = (await companies.GetByIdAsync(id))!;
            }
            // SetupStep is an int compared against enum values; a stored step below TablesCreated
            // sends the company through SetupDatabaseAsync with the master's server, port and
            // credentials but the tenant database name.
            if (company.SetupStep < (int)CompanySetupSteps.TablesCreated)
            {
                await companies.SetupDatabaseAsync(company.Id, new DatabaseConnectionInfo
                {
                    Server = master.Server, Port = (int)master.Port, Database = tenantDb, User = master.UserID, Password = master.Password
                });
            }
            if (company.SetupStep < (int)SetupStep.MasterData)
            {
                // Only the fields named below are overwritten, so every other default from
                // GetCompanySetupDataAsync goes into FinishSetupAsync unchanged.
                var options = (await companies.GetCompanySetupDataAsync(company.Id)).Defaults;
                options.BranchCode = "DXB";
                options.BranchName = "Dubai Branch";
                options.WarehouseCode = "DXB-W";
                options.WarehouseName = "Dubai Warehouse";
                options.Preferences = new SetupPreferences { AmountDecimalPlaces = 2, QtyDecimalPlaces = 2, RateDecimalPlaces = 2, CostingMethod = (int)CostingMethod.Fifo, AllowBackdatedEntry = true };
                options.EInvoice = new SetupEInvoice { Regime = (int)EInvoiceRegime.None };
                await companies.FinishSetupAsync(company.Id, options, 0);
            }
            Console.WriteLine($"Company {company.Id}: {company.CompanyName}, tenant database {tenantDb}");

            // Tenant access: only with an active, unexpired subscription; it carries the plan's limits.
            var secret = await companies.GetSecretCodeByCompanyIdAsync(company.Id);
            var access = await companies.GetTenantAccessAsync(company.Id, secret)
                ?? throw new InvalidOperationException("The company has no active subscription.");
            var login = await companies.AuthenticateTenantUserAsync(OwnerEmail, OwnerPassword);
            // The user id goes into RequestIdentity as well as into the TenantContext, and both
            // are set before any tenant repository is built.
            RequestIdentity.AuthenticatedUserId = login.TenantAppUserId;
            var tenant = new TenantContext
            {
                ConnectionString = access.ConnectionString, CompanyId = company.Id, AuthenticatedUserId = login.TenantAppUserId,
                PosEnabled = access.PosEnabled, FixedAssetsEnabled = access.FixedAssetsEnabled, PayrollEnabled = access.PayrollEnabled,
                MaxBranchLimit = access.MaxBranchLimit, MaxUserLimit = access.MaxUserLimit,
                MaxVanLimit = access.MaxVanLimit, MaxEmployeeLimit = access.MaxEmployeeLimit
            };
            Console.WriteLine($"Signed in as {login.UserName} ({login.UserEmail}), plan {login.SubscriptionPlanName} until {login.SubscriptionExpiryDate:yyyy-MM-dd}");

            // One journal voucher: the owner pays capital into the bank.
            var accounts = (await new AccountRepository(tenant).GetAccountsAsync()).ToList();
            // First throws if no account name contains the word, and the ! means an account with a
            // null AccName would throw a NullReferenceException here.
            var bank = accounts.First(a => a.AccName!.Contains("Bank"));
            var capital = accounts.First(a => a.AccName!.Contains("Capital"));
            var jv = new JournalVoucherMaster
            {
                VchDateTime = DateTime.Today, BranchId = login.AllowedBranches.First().BranchId,
                CurrencyId = login.TenantCurrencies.First(c => c.IsBaseCurrency).CurrencyId, ExchangeRate = 1,
                Status = JournalVoucherStatus.Approved, Narration = "Capital paid in", UserIdAdd = login.TenantAppUserId,
                Details = new List<JournalVoucherDetail>
                {
                    new() { LineNo = 1, AccId = bank.Id, DrAmount = 50000 },
                    new() { LineNo = 2, AccId = capital.Id, CrAmount = 50000 }
                }
            };
            // jv.FullVchNo is printed after AddAsync, so the printed number is whatever that call
            // left on jv.
            await new JournalVoucherRepository(tenant).AddAsync(jv);
            Console.WriteLine($"Journal voucher {jv.FullVchNo}: {bank.AccName} Dr 50,000.00 / {capital.AccName} Cr 50,000.00");

            Console.WriteLine();
            Console.WriteLine($"Trial balance as of {DateTime.Today:yyyy-MM-dd}");
            Console.WriteLine($"{"Account",-40} {"Debit",14} {"Credit",14}");
            // The report rows are materialized once, so the row loop and both Sum totals read the
            // same list.
            var rows = (await new FinancialReportRepository(tenant).GetTrialBalanceBasicAsync(DateTime.Today, null)).ToList();
            foreach (var row in rows)
                Console.WriteLine($"{row.AccNumber + " " + row.AccName,-40} {row.TotalDr,14:N2} {row.TotalCr,14:N2}");
            Console.WriteLine($"{"Total",-40} {rows.Sum(r => r.TotalDr),14:N2} {rows.Sum(r => r.TotalCr),14:N2}");
        }
    }
}
