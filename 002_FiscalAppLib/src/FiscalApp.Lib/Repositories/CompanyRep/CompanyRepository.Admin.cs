/*
 * Admin-console data access against the shared company database, built on the base class's
 * SqlQuery field and query helpers. It covers the list of company connection strings, one platform
 * setting (the background job interval), the first-run super user password, admin users with their
 * region links, regions, and a region-scoped dashboard. Each method sets SqlQuery before every
 * call, so one instance should not run two of these methods at the same time. Validation failures
 * are raised as InvalidOperationException with a user-facing message. Admin saves use an explicit
 * transaction so that the user row and its region links change together.
 */
using System.Text.Json;
using BCrypt.Net;
using Dapper;
using FiscalApp.Lib.Common;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CompanyModels;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    /// <summary>
    /// The FiscalAppCompany database: shared, system-wide data (status catalog, companies)
    /// plus the platform admin console managed by the super user (admins and regions).
    /// </summary>
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        /// <summary>
        /// Every active company that has a database connection, as (id, connection string),
        /// ordered by id.
        /// </summary>
        public async Task<List<(int CompanyId, string ConnString)>> GetActiveCompanyConnectionsAsync()
        {
            // Only active companies with a non-empty connection string are kept, and any string
            // containing "server_name" is skipped as well.
            SqlQuery = "SELECT `Id`, `DbConnectionString` FROM `TblCompanies` " +
                       "WHERE `IsActive` = 1 AND `DbConnectionString` <> '' AND `DbConnectionString` NOT LIKE '%server_name%' ORDER BY `Id`;";
            // Each row maps to CompanyConnection first, then becomes a named tuple, so callers get
            // plain (id, string) pairs.
            return (await GetDataListAsync<CompanyConnection>(SqlQuery))
                .Select(c => (c.Id, c.DbConnectionString)).ToList();
        }

        /// <summary>The background job interval shown in Settings; defaults when unset.</summary>
        public async Task<BackgroundJobSettings> GetBackgroundJobSettingsAsync()
        {
            // The new object's property defaults are what the caller gets when the key has no row
            // or anything in the try block throws.
            BackgroundJobSettings settings = new BackgroundJobSettings();
            try
            {
                SqlQuery = @"SELECT s.SettingValue, s.UpdatedAt, a.Name AS UpdatedByName
                             FROM TblPlatformSetting s LEFT JOIN TblAdminUser a ON a.Id = s.UpdatedBy
                             WHERE s.SettingKey = @Key;";
                // When the key has no row, row is null and the defaults in settings are kept.
                var row = await GetDataSingleAsync<PlatformSettingRow>(SqlQuery, new { Key = "BackgroundJobs.IntervalMinutes" });
                if (row != null)
                {
                    if (int.TryParse(row.SettingValue, out int minutes))
                    {
                        // A stored value outside 1..1440 is clamped, not rejected: "0" becomes 1
                        // and "2000" becomes 1440. A non-numeric value leaves the default interval
                        // but still copies the audit fields below.
                        settings.IntervalMinutes = Math.Clamp(minutes, 1, 1440);
                    }
                    // The audit fields come from the LEFT JOIN, so UpdatedByName is null when the
                    // updating admin no longer exists.
                    settings.UpdatedAt = row.UpdatedAt;
                    settings.UpdatedByName = row.UpdatedByName;
                }
            }
            catch { }
            return settings;
        }

        public async Task SaveBackgroundJobSettingsAsync(BackgroundJobSettings settings, int adminUserId)
        {
            // This is the same 1..1440 range that GetBackgroundJobSettingsAsync clamps to, but
            // saving rejects out-of-range values instead of clamping them.
            if (settings.IntervalMinutes < 1 ||
                settings.IntervalMinutes > 1440)
            {
                throw new InvalidOperationException(
                    "The interval must be between 1 and 1440 minutes.");
            }
            // ON DUPLICATE KEY turns the insert into an update of the existing row, which depends
            // on SettingKey being a unique key. Repeated saves therefore overwrite one row.
            SqlQuery = @"INSERT INTO TblPlatformSetting (SettingKey, SettingValue, UpdatedBy) VALUES (@Key, @Value, @AdminUserId)
                         ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue), UpdatedBy = VALUES(UpdatedBy);";
            // Invariant culture formats the number without group separators (1440, not "1,440"),
            // so int.TryParse on the read side can parse it back.
            await ExecuteAsync(SqlQuery, new
            {
                Key = "BackgroundJobs.IntervalMinutes",
                Value = settings.IntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                AdminUserId = adminUserId
            });
        }

        /// <summary>
        /// True when no password has been created yet for the Super user identity.
        /// </summary>
        public async Task<bool> SuperUserNeedsPasswordAsync()
        {
            // The table is checked in information_schema first, because querying TblAdminUser in a
            // database that lacks it would throw.
            SqlQuery = @"SELECT COUNT(*) FROM information_schema.TABLES
                         WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblAdminUser';";
            if (await ExecuteScalarAsync<int>(SqlQuery) == 0) return true; // pre-upgrade
            SqlQuery = "SELECT EXISTS (SELECT 1 FROM `TblAdminUser` WHERE `Email` = @Email AND `PasswordHash` <> '');";
            // Only a non-empty hash counts as set, so a super user row with an empty PasswordHash
            // still reports that a password is needed.
            return !await ExecuteScalarAsync<bool>(SqlQuery, new { Email = AdminUser.SuperUserEmail });
        }

        /// <summary>
        /// First-run only: creates the Super User identity with its first password and
        /// returns it authenticated. Refuses when the identity already exists.
        /// </summary>
        public async Task<AdminUser> SetSuperUserFirstPasswordAsync(string name, string password)
        {
            // A blank name falls back to "Super User". Otherwise the name is trimmed.
            name = string.IsNullOrWhiteSpace(name) ? "Super User" : name.Trim();
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                throw new InvalidOperationException("Password must be at least 8 characters.");
            }
            // INSERT ... SELECT FROM DUAL WHERE NOT EXISTS makes the insert conditional in one
            // statement. If a row with the super user email already exists, zero rows are
            // affected.
            SqlQuery = @"INSERT INTO `TblAdminUser` (`Name`, `Email`, `PasswordHash`, `IsActive`)
                         SELECT @Name, @Email, @PasswordHash, 1 FROM DUAL
                         WHERE NOT EXISTS (SELECT 1 FROM `TblAdminUser` WHERE `Email` = @Email);";
            int inserted = await ExecuteAsync(SqlQuery, new
            {
                Name = name, Email = AdminUser.SuperUserEmail,
                PasswordHash = BCrypt.Net.BCrypt.HashPassword(password)
            });
            // An affected count of 0 is how an existing identity is detected and refused.
            if (inserted == 0)
            {
                throw new InvalidOperationException("The super user's password is already set. Sign in instead.");
            }
            // The new identity is signed in through the normal authentication path with the same
            // plaintext password. A null result is turned into an exception, so the caller always
            // gets a user or an error.
            return await AuthenticateAdminAsync(AdminUser.SuperUserEmail, password)
                ?? throw new InvalidOperationException("The password was set but you could not be signed in.");
        }

        public async Task<List<AdminUser>> GetAdminUsersAsync()
        {
            // No password hash is selected, so the returned admins carry no credential data.
            SqlQuery = "SELECT `Id`, `Name`, `Email`, `IsActive`, `LastLoginAt`, `CreatedAt` FROM `TblAdminUser` ORDER BY `Name`;";
            var admins = (await GetDataListAsync<AdminUser>(SqlQuery)).ToList();
            SqlQuery = @"SELECT ur.`AdminUserId`, ur.`RegionId`, r.`Name` FROM `TblAdminUserRegion` ur
                         INNER JOIN `TblAdminRegion` r ON r.`Id` = ur.`RegionId` ORDER BY r.`Name`;";
            // All region links are loaded in one query and matched to admins in memory, which
            // avoids one query per admin.
            var links = (await GetDataListAsync<(int AdminUserId, int RegionId, string RegionName)>(SqlQuery)).ToList();
            foreach (AdminUser admin in admins)
            {
                var mine = links.Where(l => l.AdminUserId == admin.Id).ToList();
                admin.RegionIds = mine.Select(l => l.RegionId).ToList();
                // The links are already ordered by region name, so the joined names come out
                // alphabetical, for example "East, North". A super user shows "All regions"
                // whatever links exist.
                admin.RegionNames = admin.IsSuperUser ? "All regions" : string.Join(", ", mine.Select(l => l.RegionName));
            }
            return admins;
        }

        public async Task<int> SaveAdminUserAsync(AdminUser admin)
        {
            // Null name or email becomes an empty string, so the checks below fail with a message
            // rather than a null reference.
            admin.Name = admin.Name?.Trim() ?? "";
            admin.Email = admin.Email?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(admin.Name))
            {
                throw new InvalidOperationException("Name is required.");
            }
            if (!EmailValidator.IsValidEmail(admin.Email))
            {
                throw new InvalidOperationException("Enter a valid email address.");
            }
            // An empty NewPassword means "keep the current hash" on update. It is only refused
            // when creating a new admin, further down.
            if (!string.IsNullOrEmpty(admin.NewPassword) && admin.NewPassword.Length < 8)
            {
                throw new InvalidOperationException("Password must be at least 8 characters.");
            }

            AdminUser? existing = null;
            if (admin.Id > 0)
            {
                SqlQuery = "SELECT `Id`, `Name`, `Email`, `IsActive` FROM `TblAdminUser` WHERE `Id` = @Id;";
                // An Id that does not exist is an error, not an implicit insert.
                existing = await GetDataSingleAsync<AdminUser>(SqlQuery, new { Id = admin.Id })
                    ?? throw new InvalidOperationException("Admin user not found.");
            }
            else if (string.IsNullOrEmpty(admin.NewPassword))
            {
                throw new InvalidOperationException("Enter a password of at least 8 characters.");
            }

            // For a new admin, existing is null and the comparison is false, so the else branch
            // runs. Editing the super user keeps its stored email, forces it active and clears its
            // regions, whatever the form sent.
            if (existing?.IsSuperUser == true)
            {
                admin.Email = existing.Email;
                admin.IsActive = true;
                admin.RegionIds = new List<int>();
            }
            else
            {
                // No other admin may take the reserved super user email.
                if (AdminUser.IsSuperUserEmail(admin.Email))
                {
                    throw new InvalidOperationException($"{AdminUser.SuperUserEmail} is reserved for the super user.");
                }
                // Duplicate region ids are removed so the relink inserts below do not repeat a
                // pair, for example [2, 2, 5] becomes [2, 5]. A null list becomes empty and is
                // then rejected.
                admin.RegionIds = admin.RegionIds?.Distinct().ToList() ?? new List<int>();
                if (!admin.RegionIds.Any()) throw new InvalidOperationException("Select at least one region.");
            }

            // Excluding the admin's own Id lets an unchanged email pass on update. For a new admin
            // the Id is 0, so every existing row is compared.
            SqlQuery = "SELECT COUNT(*) FROM `TblAdminUser` WHERE `Email` = @Email AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { Email = admin.Email, Id = admin.Id }) > 0)
            {
                throw new InvalidOperationException($"An admin with email '{admin.Email}' already exists.");
            }

            using var cn = DapperConnection();
            // The connection is opened explicitly because BeginTransaction needs an open
            // connection.
            if (cn.State != System.Data.ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The password is hashed once, outside both branches. A null hash means no
                // password change.
                string? hash = string.IsNullOrEmpty(admin.NewPassword) ? null : BCrypt.Net.BCrypt.HashPassword(admin.NewPassword);
                if (admin.Id == 0)
                {
                    SqlQuery = @"INSERT INTO `TblAdminUser` (`Name`, `Email`, `PasswordHash`, `IsActive`) VALUES (@Name, @Email, @Hash, @IsActive);
                                 SELECT LAST_INSERT_ID();";
                    admin.Id = await cn.ExecuteScalarAsync<int>(SqlQuery,
                        new { admin.Name, admin.Email, Hash = hash, admin.IsActive }, transaction);
                }
                else
                {
                    // COALESCE keeps the stored hash when @Hash is null, so editing without a new
                    // password leaves the password alone.
                    SqlQuery = @"UPDATE `TblAdminUser` SET `Name` = @Name, `Email` = @Email, `IsActive` = @IsActive,
                                        `PasswordHash` = COALESCE(@Hash, `PasswordHash`)
                                 WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery,
                        new { admin.Name, admin.Email, admin.IsActive, Hash = hash, admin.Id }, transaction);
                }
                // Region links are replaced, not merged: every existing link is deleted, then the
                // current set is inserted. For the super user the list is empty, so it ends with
                // no links.
                await cn.ExecuteAsync("DELETE FROM `TblAdminUserRegion` WHERE `AdminUserId` = @Id;",
                    new { admin.Id }, transaction);
                if (admin.RegionIds.Any())
                {
                    // INSERT ... SELECT from TblAdminRegion inserts nothing for an id that has no
                    // region row, so unknown ids are dropped without an error.
                    SqlQuery = @"INSERT INTO `TblAdminUserRegion` (`AdminUserId`, `RegionId`)
                                 SELECT @AdminUserId, r.`Id` FROM `TblAdminRegion` r WHERE r.`Id` = @RegionId;";
                    // Passing a sequence makes Dapper run the insert once per element, all inside
                    // the same transaction.
                    await cn.ExecuteAsync(SqlQuery, admin.RegionIds.Select(r => new { AdminUserId = admin.Id, RegionId = r }), transaction);
                }
                transaction.Commit();
                return admin.Id;
            }
            catch
            {
                // Any failure undoes the user row and the link changes together before the
                // exception is rethrown.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>Regions, optionally limited to a set of ids (a restricted admin's own regions).</summary>
        public async Task<List<AdminRegion>> GetRegionsAsync(List<int>? onlyIds = null)
        {
            // An empty list returns early because it stands for "no regions allowed", unlike null,
            // which means all regions. Dapper would also have to expand IN @Ids over an empty
            // list.
            if (onlyIds != null && onlyIds.Count == 0) return new List<AdminRegion>();
            // The WHERE clause is spliced in only when filtering. Dapper expands IN @Ids to one
            // parameter per id.
            SqlQuery = $@"SELECT r.`Id`, r.`Name`, r.`IsActive`,
                                 (SELECT COUNT(*) FROM `TblCompanies` c WHERE c.`RegionId` = r.`Id`) AS CompanyCount
                          FROM `TblAdminRegion` r
                          {(onlyIds == null ? "" : "WHERE r.`Id` IN @Ids")}
                          ORDER BY r.`Name`;";
            return (await GetDataListAsync<AdminRegion>(SqlQuery, new { Ids = onlyIds })).ToList();
        }

        public async Task<int> SaveRegionAsync(AdminRegion region)
        {
            region.Name = region.Name?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(region.Name)) throw new InvalidOperationException("Region name is required.");
            // Region names must be unique. Excluding the region's own Id lets a rename to the same
            // name pass.
            SqlQuery = "SELECT COUNT(*) FROM `TblAdminRegion` WHERE `Name` = @Name AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { region.Name, region.Id }) > 0)
            {
                throw new InvalidOperationException($"Region '{region.Name}' already exists.");
            }
            if (region.Id == 0)
            {
                // LAST_INSERT_ID in the same batch returns the new key, which ExecuteScalarAsync
                // reads as the method's result.
                SqlQuery = "INSERT INTO `TblAdminRegion` (`Name`, `IsActive`) VALUES (@Name, @IsActive); SELECT LAST_INSERT_ID();";
                return await ExecuteScalarAsync<int>(SqlQuery, new { region.Name, region.IsActive });
            }
            SqlQuery = "UPDATE `TblAdminRegion` SET `Name` = @Name, `IsActive` = @IsActive WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, new { region.Name, region.IsActive, region.Id });
            return region.Id;
        }

        public async Task<int?> GetCompanyRegionIdAsync(int companyId)
        {
            SqlQuery = "SELECT `RegionId` FROM `TblCompanies` WHERE `Id` = @Id;";
            // Returns null both when the company does not exist and when its RegionId is NULL.
            return await ExecuteScalarAsync<int?>(SqlQuery, new { Id = companyId });
        }

        /// <summary>
        /// Dashboard scoped to a set of regions; null means every region.
        /// </summary>
        public async Task<AdminDashboard> GetDashboardAsync(List<int>? regionIds)
        {
            // An empty region list means the admin sees no regions, so an empty dashboard is
            // returned without querying.
            if (regionIds != null && regionIds.Count == 0) return new AdminDashboard();
            // The always-true "1 = 1" lets every query below keep the same WHERE shape when no
            // filter applies.
            string regionFilter = regionIds == null ? "1 = 1" : "c.RegionId IN @RegionIds";
            // Monthly and Yearly are the BillingCycle codes used in the revenue CASE. Any other
            // cycle adds 0.
            var args = new
            {
                RegionIds = regionIds,
                Monthly = 1,
                Yearly = 2
            };
            // This one batch returns seven result sets, and they must be read below in exactly
            // this order. MySQL sums comparisons as 1 or 0, so each SUM counts matching rows. The
            // CurrentPlanJoin fragment supplies the cs and p aliases; companies without a current
            // plan get NULLs there and are still counted. A yearly price of 120 adds 10 to
            // MonthlyRevenue. The expiry counts include end dates that have already passed,
            // because they only test for dates before today plus 7 or 30 days.
            SqlQuery = $@"
SELECT COUNT(*) AS TotalCompanies,
       COALESCE(SUM(COALESCE(c.IsActive, 1) = 1), 0) AS ActiveCompanies,
       COALESCE(SUM(COALESCE(c.IsActive, 1) = 0), 0) AS InactiveCompanies,
       COALESCE(SUM(cs.CompanyId IS NOT NULL), 0) AS WithCurrentPlan,
       COALESCE(SUM(cs.CompanyId IS NULL), 0) AS WithoutCurrentPlan,
       COALESCE(SUM(cs.EndDate < UTC_DATE() + INTERVAL 7 DAY), 0) AS ExpiringIn7Days,
       COALESCE(SUM(cs.EndDate < UTC_DATE() + INTERVAL 30 DAY), 0) AS ExpiringIn30Days,
       COALESCE(SUM(c.RegionId IS NULL), 0) AS NoRegion,
       COALESCE(SUM(CASE p.BillingCycle WHEN @Monthly THEN p.Price WHEN @Yearly THEN p.Price / 12 ELSE 0 END), 0) AS MonthlyRevenue
FROM TblCompanies c
{CurrentPlanJoin}
WHERE {regionFilter};

SELECT COUNT(*) AS TotalUsers, COALESCE(SUM(u.IsActive = 1), 0) AS ActiveUsers
FROM TblCompanyUser u INNER JOIN TblCompanies c ON c.Id = u.CompanyId
WHERE {regionFilter};

SELECT COALESCE(r.Name, 'No region') AS Label, COUNT(*) AS Count
FROM TblCompanies c LEFT JOIN TblAdminRegion r ON r.Id = c.RegionId
WHERE {regionFilter}
GROUP BY r.Name ORDER BY Count DESC;

SELECT COALESCE(p.PlanName, 'No current plan') AS Label, COUNT(*) AS Count
FROM TblCompanies c
{CurrentPlanJoin}
WHERE {regionFilter}
GROUP BY p.PlanName ORDER BY Count DESC;

SELECT DATE_FORMAT(c.CreatedAt, '%Y-%m') AS Label, COUNT(*) AS Count
FROM TblCompanies c
WHERE {regionFilter} AND c.CreatedAt >= DATE_FORMAT(UTC_DATE() - INTERVAL 5 MONTH, '%Y-%m-01')
GROUP BY Label;

SELECT c.Id, c.CompanyName, r.Name AS RegionName, p.PlanName, cs.EndDate AS ExpiryDate, c.CreatedAt, COALESCE(c.IsActive, 1) AS IsActive
FROM TblCompanies c
LEFT JOIN TblAdminRegion r ON r.Id = c.RegionId
{CurrentPlanJoin}
WHERE {regionFilter} AND cs.EndDate < UTC_DATE() + INTERVAL 30 DAY
ORDER BY cs.EndDate, c.CompanyName
LIMIT 10;

SELECT c.Id, c.CompanyName, r.Name AS RegionName, p.PlanName, cs.EndDate AS ExpiryDate, c.CreatedAt, COALESCE(c.IsActive, 1) AS IsActive
FROM TblCompanies c
LEFT JOIN TblAdminRegion r ON r.Id = c.RegionId
{CurrentPlanJoin}
WHERE {regionFilter}
ORDER BY c.CreatedAt DESC
LIMIT 6;";
            using var cn = DapperConnection();
            // The timeout is raised to 180 seconds because the whole batch runs as one command.
            using var multi = await cn.QueryMultipleAsync(SqlQuery, args, commandTimeout: 180);
            var dashboard = await multi.ReadFirstAsync<AdminDashboard>();
            // The user totals are read as a dynamic row and converted with Convert.ToInt32,
            // whatever numeric type the provider returns for them.
            var users = await multi.ReadFirstAsync();
            dashboard.TotalUsers = Convert.ToInt32(users.TotalUsers);
            dashboard.ActiveUsers = Convert.ToInt32(users.ActiveUsers);
            dashboard.ByRegion = (await multi.ReadAsync<DashboardCount>()).ToList();
            dashboard.ByPlan = (await multi.ReadAsync<DashboardCount>()).ToList();
            // Keys are "yyyy-MM" strings matching DATE_FORMAT '%Y-%m' in the SQL. Months with no
            // new companies have no row.
            Dictionary<string, int> perMonth = (await multi.ReadAsync<DashboardCount>())
                .ToDictionary(m => m.Label, m => m.Count);
            // The window starts on the first of the month five months back, so with the current
            // month included it covers six months and lines up with the SQL cutoff.
            DateTime firstMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(-5);
            // Every one of the six months gets an entry, and GetValueOrDefault fills missing
            // months with 0. Labels use "MMM yy" for display, while the lookup uses the "yyyy-MM"
            // key.
            dashboard.NewCompaniesByMonth = Enumerable.Range(0, 6).Select(i => firstMonth.AddMonths(i))
                .Select(m => new DashboardCount { Label = m.ToString("MMM yy"), Count = perMonth.GetValueOrDefault(m.ToString("yyyy-MM")) })
                .ToList();
            // These two reads consume the last two result sets: up to 10 companies expiring within
            // 30 days, earliest first, and the 6 newest companies.
            dashboard.ExpiringSoon = (await multi.ReadAsync<DashboardCompanyRow>()).ToList();
            dashboard.RecentCompanies = (await multi.ReadAsync<DashboardCompanyRow>()).ToList();
            if (regionIds != null) dashboard.NoRegion = 0; // a scoped view excludes the unassigned by definition
            return dashboard;
        }
    }
}
