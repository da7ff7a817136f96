/*
 * Sets up a tenant company from the master side: recording it, linking and checking its own
 * database, gathering setup defaults, and creating its users. CreateCompanyAsync stores the
 * company at SetupStep 0 with no connection string, and SetupDatabaseAsync checks the connection
 * details, refuses a database another company already uses, builds the tables and raises SetupStep
 * to 1. GetConfigurableCompanyAsync requires step 1 and a saved connection, and
 * GetStartingDataConnectionAsync requires step 2. WipeTenantDatabaseAsync empties a tenant
 * database only after confirming it is neither the master database nor another company's.
 * ValidateSetupUsersAsync checks the whole user batch before AddSetupUsersAsync creates a tenant
 * account and master login for each user.
 */
using Dapper;
using FiscalApp.Models.CompanyModels;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository
    {
        // Empties an existing company database completely - events, triggers, routines and tables - without
        // dropping the database, so its user/grants stay intact.
        private async Task WipeTenantDatabaseAsync(string connectionString, string secretCode)
        {
            // The master connection's host, port and current database are read first so the tenant
            // connection can be compared against them below.
            using var master = DapperConnection();
            var serverDb = await master.QueryFirstAsync<(string Host, int Port, string Db)>("SELECT @@hostname, @@port, DATABASE();");

            using var cn = DapperConnection(connectionString);
            try
            {
                // Dapper opens and closes a closed connection around each call, so opening it here
                // keeps every statement in one session; SET FOREIGN_KEY_CHECKS further down only
                // affects the session it runs in.
                if (cn.State != System.Data.ConnectionState.Open) cn.Open();

                // DATABASE() is NULL when the connection string names no database, which the
                // whitespace check below catches.
                var target = await cn.QueryFirstAsync<(string Host, int Port, string Db)>("SELECT @@hostname, @@port, DATABASE();");

                if (string.IsNullOrWhiteSpace(target.Db))
                    throw new Exception("The company's connection has no database name. Nothing was reset.");

                // All three values must match to refuse, so a database with the same name on
                // another host or port still passes; e.g. host db1, port 3306, database fiscal on
                // both sides is refused.
                if (string.Equals(target.Db, serverDb.Db, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(target.Host, serverDb.Host, StringComparison.OrdinalIgnoreCase) &&
                    target.Port == serverDb.Port)
                    throw new Exception("The company's connection points to the master database. Nothing was reset.");

                // Read once before anything is dropped, this list includes both views and base
                // tables and drives the view and table drops below.
                var tables = (await cn.QueryAsync<(string Name, string Type)>(
                    "SELECT `TABLE_NAME`, `TABLE_TYPE` FROM information_schema.TABLES WHERE `TABLE_SCHEMA` = DATABASE();"))
                    .ToList();

                // A tenant database never holds master tables - refusing protects the wrong company.
                if (tables.Any(t => t.Name.Equals("TblCompanies", StringComparison.OrdinalIgnoreCase) ||
                                    t.Name.Equals("TblAdminUser", StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("This database holds master tables (TblCompanies / TblAdminUser). Nothing was reset.");

                // Refuse only when the secret proves this database belongs to another company.
                if (tables.Any(t => t.Name.Equals("TblTenantCompany", StringComparison.OrdinalIgnoreCase)))
                {
                    // With no row, QueryFirstOrDefaultAsync gives the default tuple, whose Name is
                    // null, so an empty TblTenantCompany passes the check.
                    var belongsTo = await cn.QueryFirstOrDefaultAsync<(string Name, string SecretCode)>(
                        "SELECT `Name`, `SecretCode` FROM `TblTenantCompany` LIMIT 1;");
                    // A row with a Name passes only when its SecretCode equals the given one
                    // exactly (ordinal, case-sensitive).
                    if (belongsTo.Name != null && belongsTo.SecretCode != secretCode)
                        throw new Exception($"This database belongs to another company ({belongsTo.Name}). Nothing was reset.");
                }

                // Anything that survives fails the reset, so it is never reported as done.
                var failed = new List<string>();
                // Swallowing the error here lets the remaining objects still be dropped; each
                // failure is recorded in failed and reported once at the end.
                async Task Drop(string sql, string objectName)
                {
                    try { await cn.ExecuteAsync(sql); }
                    catch { failed.Add($"{objectName} did not stop. Stop the company's services, then reset again."); }
                }

                // Events and triggers go first, while the tables they act on still exist.
                var events = await cn.QueryAsync<string>("SELECT `EVENT_NAME` FROM information_schema.EVENTS WHERE `EVENT_SCHEMA` = DATABASE();");
                foreach (var ev in events) await Drop($"DROP EVENT IF EXISTS {QuoteIdentifier(ev)};", ev);

                var triggers = await cn.QueryAsync<string>("SELECT `TRIGGER_NAME` FROM information_schema.TRIGGERS WHERE `TRIGGER_SCHEMA` = DATABASE();");
                foreach (var trigger in triggers) await Drop($"DROP TRIGGER IF EXISTS {QuoteIdentifier(trigger)};", trigger);

                var routines = await cn.QueryAsync<(string Name, string Type)>("SELECT `ROUTINE_NAME`, `ROUTINE_TYPE` FROM information_schema.ROUTINES WHERE `ROUTINE_SCHEMA` = DATABASE();");
                // ROUTINE_TYPE is either FUNCTION or PROCEDURE, so anything not FUNCTION is
                // dropped as a procedure.
                foreach (var routine in routines) await Drop($"DROP {(routine.Type == "FUNCTION" ? "FUNCTION" : "PROCEDURE")} IF EXISTS {QuoteIdentifier(routine.Name)};", routine.Name);

                // Views reference tables, so they go before tables.
                foreach (var view in tables.Where(t => t.Type == "VIEW")) await Drop($"DROP VIEW IF EXISTS {QuoteIdentifier(view.Name)};", view.Name);

                // With foreign key checks off, tables can be dropped in any order even when they
                // reference each other.
                await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;");
                try
                {
                    // Views were already handled, so only the remaining table types are dropped
                    // here.
                    foreach (var table in tables.Where(t => t.Type != "VIEW")) await Drop($"DROP TABLE IF EXISTS {QuoteIdentifier(table.Name)};", table.Name);
                }
                finally { await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1;"); }

                // Counting again from information_schema catches anything that still exists, views
                // included, rather than trusting the earlier list.
                var left = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM information_schema.TABLES WHERE `TABLE_SCHEMA` = DATABASE();");
                if (left > 0 || failed.Count > 0)
                    throw new Exception($"The database could not be emptied ({left} tables left). The company is NOT ready: fix the problem and reset again. {string.Join(" | ", failed.Take(MobileCodeAttempts))}");
            }
            finally { cn?.Dispose(); }
        }
        // ---------- Company setup

        // Creates the company in the master database only. Its own empty database gets provisioned later
        // by the master admin, from this detail screen.
        public async Task<int> CreateCompanyAsync(Company company)
        {
            // These two assignments override whatever the caller set, so a new company always
            // starts unprovisioned.
            company.SetupStep = 0;
            company.DbConnectionString = null;
            await AddAsync(company);
            return company.Id;
        }

        // Loads the company the setup screens operate on.
        private async Task<Company> GetSetupCompanyAsync(int companyId)
        {
            var company = await GetByIdAsync(companyId);
            // A missing id becomes an exception, so callers never get null back.
            if (company == null) throw new Exception($"Company {companyId} was not found.");
            return company;
        }

        // The connection string the administrator fills in, checked the same way whichever screen left it.
        private static string CheckConnectionInfo(DatabaseConnectionInfo info)
        {
            // Server, database and user are required; the password may be empty.
            if (string.IsNullOrWhiteSpace(info.Server) || string.IsNullOrWhiteSpace(info.Database) || string.IsNullOrWhiteSpace(info.User))
                throw new Exception("Enter the server, database name and user.");
            // Ports outside 1 to 65535, such as 0 or 70000, are rejected.
            if (info.Port is < 1 or > 65535)
                throw new Exception("Enter a valid port (MySQL uses 3306).");
            // A semicolon separates the key=value pairs of a connection string, so one inside a
            // value could break or add keys; joining the four values checks them all at once.
            if ((info.Server + info.Database + info.User + info.Password).Contains(';'))
                throw new Exception("The database details can't contain a semicolon (;).");
            return info.ToConnectionString();
        }

        public async Task<DatabaseCheckResult> TestDatabaseAsync(int companyId, DatabaseConnectionInfo info)
        {
            // Checking the details first means malformed input fails before any database lookup.
            var connection = CheckConnectionInfo(info);
            // The company's secret code goes to the check together with the connection string.
            var secret = await GetSecretCodeByCompanyIdAsync(companyId);
            return await CheckTenantDatabaseAsync(connection, secret);
        }

        // The tenant database arrives empty; this connects to it, creates the tables and saves the string
        // for the company login to use.
        public async Task<string> SetupDatabaseAsync(int companyId, DatabaseConnectionInfo info)
        {
            var connection = CheckConnectionInfo(info);

            var company = await GetSetupCompanyAsync(companyId);
            // Step 2 or higher means setup is finished, so relinking the database is refused here.
            if (company.SetupStep >= 2)
                throw new Exception("This company's setup is finished. Use Optimize Database to update its database.");

            // One tenant sits on one database; sharing it would leave the other company's login pointing at the wrong data.
            var taken = (await GetDataListAsync<(int Id, string CompanyName, string DbConnectionString)>(
                    "SELECT `Id`, `CompanyName`, `DbConnectionString` FROM `TblCompanies` WHERE `Id` <> @Id;", new { Id = companyId }))
                .FirstOrDefault(o =>
                {
                    var saved = DatabaseConnectionInfo.Parse(o.DbConnectionString);
                    return string.Equals(saved.Server.Trim(), info.Server.Trim(), StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(saved.Database.Trim(), info.Database.Trim(), StringComparison.OrdinalIgnoreCase);
                });
            // When nothing matches, FirstOrDefault returns the default tuple with Id 0, so only a
            // real match reaches the throw.
            if (taken.Id > 0)
                throw new Exception($"This database is already used by {taken.CompanyName}. Use an empty database.");

            // PrepareTenantDatabaseAsync works from the company object rather than reloading it.
            company.DbConnectionString = connection;
            // A null warning means the tables were prepared without remarks.
            var warning = await PrepareTenantDatabaseAsync(company);

            // GREATEST never lowers the step: a company at 0 moves to 1, and one already at 1
            // stays at 1.
            await ExecuteAsync(@"
UPDATE `TblCompanies` SET `DbConnectionString` = @Connection, `SetupStep` = GREATEST(`SetupStep`, @Step), `InitDBResult` = @Result
WHERE `Id` = @Id;",
                new { Connection = connection, Step = 1, Result = warning == null ? "Tables created" : "Tables created; " + warning, Id = companyId });

            // The warning is returned as well as saved, so the caller can show it at once.
            return warning;
        }

        // Setup only makes sense once the database is linked and the tables exist.
        private async Task<Company> GetConfigurableCompanyAsync(int companyId)
        {
            var company = await GetSetupCompanyAsync(companyId);
            // A connection string that still contains the text server_name is treated as not
            // filled in.
            if (company.SetupStep < 1 || string.IsNullOrWhiteSpace(company.DbConnectionString) || company.DbConnectionString.Contains("server_name"))
                throw new Exception("Set up the company's database first.");
            return company;
        }

        // Preferences start from the database's own defaults; an Arabic country turns the language on.
        private async Task AddSetupSettingsAsync(CompanySetupData data, Company company, string? countryCode, System.Data.IDbConnection cn)
        {
            // When TblPreference has no row with Id 1, a fresh SetupPreferences object is used
            // instead of null.
            var prefs = await cn.QueryFirstOrDefaultAsync<SetupPreferences>(@"
SELECT `AmountDecimalPlaces`, `QtyDecimalPlaces`, `RateDecimalPlaces`, `CostingMethod`, `AllowNegativeStock`, `AllowSaleIfNoStock`,
       `AllowBackdatedEntry`, `EnableMultiCurrency`, `EnableRoundOff`, `EnableArabicLanguage`
FROM `TblPreference` WHERE `Id` = 1;") ?? new SetupPreferences();
            // Only a non-null code found in ArabicCountries turns the language on; other codes
            // keep the stored value.
            if (countryCode != null && ArabicCountries.Contains(countryCode)) prefs.EnableArabicLanguage = true;
            data.Defaults.Preferences = prefs;

            var numberedTypes = NumberedDocumentTypes.All.Select(t => t.Id).ToArray();
            // Only document types that exist in the tenant's TblVoucherType are looked up, keyed
            // by id for the lookup below.
            var types = (await cn.QueryAsync<(int Id, string PrefixString, int SufixLength)>(
                "SELECT `Id`, `PrefixString`, `SufixLength` FROM `TblVoucherType` WHERE `Id` IN @Ids;", new { Ids = numberedTypes }))
                .ToDictionary(t => t.Id);
            // Numbering entries follow the order of NumberedDocumentTypes.All and leave out any
            // type the tenant lacks.
            data.Defaults.Numbering = NumberedDocumentTypes.All
                .Where(t => types.ContainsKey(t.Id))
                .Select(t => new SetupNumbering { VchTypeId = t.Id, Prefix = types[t.Id].PrefixString, Digits = types[t.Id].SufixLength })
                .ToList();

            // With no regime chosen yet, a Saudi company holding a VAT number starts on the first regime.
            var regime = await cn.ExecuteScalarAsync<int?>("SELECT `EInvoiceRegime` FROM `TblPreference` WHERE `Id` = 1;") ?? 0;
            var gatewayUrl = await cn.ExecuteScalarAsync<string?>("SELECT `EInvoiceGatewayUrl` FROM `TblPreference` WHERE `Id` = 1;");
            // For example, regime 0, country SA and any non-blank VAT number gives regime 1; any
            // other country keeps 0.
            if (regime == 0 && countryCode == "SA" && !string.IsNullOrWhiteSpace(company.CompanyVatRegNumber)) regime = 1;
            data.Defaults.EInvoice = new SetupEInvoice { Regime = regime, GatewayUrl = gatewayUrl };

            data.ExistingRoles = (await cn.QueryAsync<string>("SELECT `RoleName` FROM `TblRole` ORDER BY `RoleName`;")).ToList();
            // This is the same count of active, non-POS users that the user limit is checked
            // against.
            data.ExistingUsers = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAppUser` WHERE `IsActive` = 1 AND `IsPosOnly` = 0;");
            // A result of 0 here means no limit could be found.
            data.UserLimit = await GetSetupUserLimitAsync(company.Id);
            data.AdminEmail = company.Email;
            data.VatNumber = company.CompanyVatRegNumber;
        }

        // The active subscription's plan limit plus its extra users; 0 when there is no active
        // subscription or the subscription tables can't be read.
        private async Task<int> GetSetupUserLimitAsync(int companyId)
        {
            try
            {
                // The plan's limit comes first, then the company's own MaxUserLimit, then 5, plus
                // any extra users; e.g. plan 10 with 2 extra gives 12. Only an active subscription
                // that has not ended counts, latest end date first.
                return (await ExecuteScalarAsync<int?>(@"
SELECT COALESCE(p.`MaxUserLimit`, c.`MaxUserLimit`, 5) + COALESCE(s.`ExtraUsers`, 0)
FROM `TblCompanies` c
INNER JOIN `TblCompanySubscriptions` s ON s.`CompanyId` = c.`Id` AND s.`Status` = 1 AND s.`EndDate` >= UTC_DATE()
LEFT JOIN `TblSubscriptionPlans` p ON p.`Id` = s.`PlanId`
WHERE c.`Id` = @Id
ORDER BY s.`EndDate` DESC, s.`Id` DESC LIMIT 1;", new { Id = companyId })) ?? 0;
            }
            catch (MySqlConnector.MySqlException) { return 0; }
        }

        // Holds the whole user list back while any one of them fails, so setup never starts with part of
        // the team created; missing roles are queued in the setup's role templates so a later user in the
        // batch finds its role.
        private async Task<List<string>> ValidateSetupUsersAsync(Company company, TenantSetupOptions setup, System.Data.IDbConnection cn)
        {
            var problems = new List<string>();
            // With no users, nothing is checked and setup.RoleTemplates is left untouched.
            if (setup.Users.Count == 0) return problems;

            var existingRoles = (await cn.QueryAsync<string>("SELECT `RoleName` FROM `TblRole`;")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in setup.Users)
            {
                // Name and email are trimmed and lowercased in place, so the user creation that
                // follows stores the same normalised values.
                user.Name = user.Name?.Trim() ?? "";
                user.Email = user.Email?.Trim().ToLowerInvariant() ?? "";
                var who = string.IsNullOrEmpty(user.Name) ? user.Email : user.Name;

                if (user.Name.Length == 0) problems.Add("Every user needs a name.");
                // A user with an invalid email skips every later check, including the role, so it
                // only gets this one message.
                if (!Regex.IsMatch(user.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { problems.Add($"{who}: enter a valid email."); continue; }
                if (string.IsNullOrEmpty(user.Password) || user.Password.Length < 8) problems.Add($"{who}: the password needs at least 8 characters.");
                if (!seen.Add(user.Email)) problems.Add($"{user.Email} is in the list twice.");
                // Only the first of these three conflicts is reported: the administrator's email,
                // then any existing login, then an existing user of this tenant.
                if (string.Equals(user.Email, company.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
                    problems.Add($"{user.Email} is the administrator's email; it already has a login.");
                else if (await IsEmailExist(user.Email, 0))
                    problems.Add($"{user.Email} already has a Fiscal login (in this or another company).");
                else if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAppUser` WHERE `Email` = @Email;", new { Email = user.Email }) > 0)
                    problems.Add($"{user.Email} is already a user of this company.");

                // The admin key needs no template; user creation maps it to the Admin role.
                if (user.RoleKey == "admin") continue;
                var role = RoleTemplates.Find(user.RoleKey);
                if (role == null) { problems.Add($"{who}: choose a role."); continue; }
                // A role key is added only once, even when several users in the batch share it.
                if (!existingRoles.Contains(role.Name) && !setup.RoleTemplates.Contains(role.Key)) setup.RoleTemplates.Add(role.Key);
            }

            var limit = await GetSetupUserLimitAsync(company.Id);
            // These are the active, non-POS users already in the tenant.
            var home = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblAppUser` WHERE `IsActive` = 1 AND `IsPosOnly` = 0;");
            if (home == 0) home = 1; // the administrator the company login is about to create
            // The limit is checked only when one was found (limit above 0); e.g. limit 5, home 1
            // and 5 new users gives 6, so 1 user must be removed. Users with rejected emails still
            // count.
            if (limit > 0 && home + setup.Users.Count > limit)
                problems.Add($"The company's plan allows {limit} user(s), including the administrator. Remove {home + setup.Users.Count - limit} user(s) or add extra users to the plan.");
            return problems;
        }

        // Each user gets a tenant account with a role, then a matching login linked back by the account's
        // id; the two travel together and a half-made pair is removed.
        private async Task<List<string>> AddSetupUsersAsync(Company company, TenantSetupOptions setup)
        {
            var problems = new List<string>();
            if (setup.Users.Count == 0) return problems;

            // Users are created through the tenant's own connection, not the master one.
            using var cn = DapperConnection(company.DbConnectionString);

            // When several roles share a name, ignoring case, the lowest id is used.
            var roles = (await cn.QueryAsync<(int Id, string RoleName)>("SELECT `Id`, `RoleName` FROM `TblRole`;"))
                .GroupBy(r => r.RoleName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(r => r.Id), StringComparer.OrdinalIgnoreCase);
            // This is null when the tenant has no branches, and then every user is given access to
            // all branches.
            var firstBranch = await cn.ExecuteScalarAsync<int?>("SELECT MIN(`Id`) FROM `TblBranch`;");

            foreach (var user in setup.Users)
            {
                // An unknown role key maps to an empty name, which is never in the dictionary, so
                // that user is reported and skipped.
                var roleName = user.RoleKey == "admin" ? "Admin" : RoleTemplates.Find(user.RoleKey)?.Name ?? "";
                if (!roles.TryGetValue(roleName, out var roleId)) { problems.Add($"{user.Email}: the {roleName} role was not found."); continue; }

                // The hash is computed once and stored in both the tenant account and the master
                // login.
                var hash = BCrypt.Net.BCrypt.HashPassword(user.Password);

                // BeginTransaction needs an open connection; after the first user the connection
                // is already open.
                if (cn.State != System.Data.ConnectionState.Open) cn.Open();

                int tenantUserId;
                using (var transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // LAST_INSERT_ID runs in the same batch and session, so it returns the id
                        // of this insert.
                        tenantUserId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblAppUser` (`Name`, `Email`, `Password`, `IsMaster`, `IsActive`, `RoleId`, `HasAllBranchAccess`, `UiLanguage`)
VALUES (@Name, @Email, @Password, 0, 1, @RoleId, @AllBranches, @UiLanguage);
SELECT LAST_INSERT_ID();",
                            new { user.Name, user.Email, Password = hash, RoleId = roleId, AllBranches = user.AllBranches || firstBranch == null, UiLanguage = user.Arabic ? "ar" : null }, transaction);

                        // A user without access to all branches gets the first branch as default, so the
                        // login is not left without any branch.
                        if (!user.AllBranches && firstBranch != null)
                            await cn.ExecuteAsync(@"
INSERT INTO `TblUserBranchAccess` (`UserId`, `BranchId`, `AllWarehouses`, `IsDefault`) VALUES (@UserId, @BranchId, 1, 1);",
                                new { UserId = tenantUserId, BranchId = firstBranch }, transaction);

                        // The account and its branch access are committed together before the
                        // master login is attempted.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // After a rollback the user is skipped, so no master login is created for
                        // an account that does not exist.
                        transaction.Rollback();
                        problems.Add($"{user.Email}: {ex.Message}");
                        continue;
                    }
                }

                try
                {
                    // The master login is written on the master connection, outside the tenant
                    // transaction, and stores the tenant account's id.
                    await ExecuteAsync(@"
INSERT INTO `TblCompanyUser` (`CompanyId`, `Email`, `Password`, `IsMaster`, `IsActive`, `TenantAppUserId`)
VALUES (@CompanyId, @Email, @Password, 0, 1, @TenantAppUserId);",
                        new { CompanyId = company.Id, user.Email, Password = hash, TenantAppUserId = tenantUserId });
                }
                catch (Exception ex)
                {
                    // If the login insert fails, the tenant account committed above is deleted so
                    // no account is left without a login.
                    await cn.ExecuteAsync("DELETE FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = tenantUserId });
                    problems.Add($"{user.Email}: the login could not be saved ({ex.Message}).");
                }
            }
            // The returned list holds one message per failed user; users created successfully stay
            // in place.
            return problems;
        }

        // The tenant connection for the admin, available once the company's setup is finished.
        public async Task<string?> GetStartingDataConnectionAsync(int companyId)
        {
            var company = await GetSetupCompanyAsync(companyId);
            // Only a company with SetupStep 2 or above gets a connection.
            if (company.SetupStep < 2) throw new Exception("Finish the company's setup first.");
            return await GetTenantConnectionForAdminAsync(companyId);
        }
    }
}
