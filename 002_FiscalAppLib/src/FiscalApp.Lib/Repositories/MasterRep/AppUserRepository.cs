/*
 * Reads and writes application user accounts in `TblAppUser`, joined to `TblRole` for role names,
 * and enforces the tenant's licensed-user limit. Reads go through the private `AppUserRow` shape
 * and `MapRow`, so list and detail results never carry a password. Writes first run
 * `ValidateAndOptimizeModelAsync`, which normalises the model in place and rejects bad input.
 * Activation paths (add, update, toggle) then call `EnsureUserSlotAsync`, and deletion and
 * deactivation refuse to remove the last master. Every method sets the shared `SqlQuery` before
 * calling the base helpers, so each query must be assigned right before its own call.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.UserModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class AppUserRepository : MasterBase, IMasterRepository<AppUser>
    {
        private const string SafeColumns = @"
u.`Id`, u.`Name`, u.`Email`, u.`IsMaster`, u.`IsActive`, u.`RoleId`,
u.`UiLanguage`, u.`DefaultNavGroup`, u.`CreatedAt`, u.`UpdatedAt`, r.`RoleName` AS RoleNameJoin";

        public AppUserRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// The INNER JOIN leaves out any user whose `RoleId` has no matching `TblRole` row. The
        /// rows are sorted by name and converted through `MapRow`.
        /// </summary>
        public async Task<IEnumerable<AppUser>> GetAllAsync()
        {
            SqlQuery = @"
SELECT " + "\r\n" +
@"u.`Id`, u.`Name`, u.`Email`, u.`IsMaster`, u.`IsActive`, u.`RoleId`,
u.`UiLanguage`, u.`DefaultNavGroup`, u.`CreatedAt`, u.`UpdatedAt`, r.`RoleName` AS RoleNameJoin
FROM `TblAppUser` u
INNER JOIN `TblRole` r ON u.`RoleId` = r.`Id`
ORDER BY u.`Name` ASC;";
            var rows = await GetDataListAsync<AppUserRow>(SqlQuery);
            return rows.Select(MapRow);
        }

        /// <summary>
        /// Same projection and join as `GetAllAsync`, filtered to `IsActive = 1`. `IsPosOnly` is
        /// not filtered here, so active POS-only users are included.
        /// </summary>
        public async Task<IEnumerable<AppUser>> GetActiveAsync()
        {
            SqlQuery = @"
SELECT " + "\r\n" +
@"u.`Id`, u.`Name`, u.`Email`, u.`IsMaster`, u.`IsActive`, u.`RoleId`,
u.`UiLanguage`, u.`DefaultNavGroup`, u.`CreatedAt`, u.`UpdatedAt`, r.`RoleName` AS RoleNameJoin
FROM `TblAppUser` u
INNER JOIN `TblRole` r ON u.`RoleId` = r.`Id`
WHERE u.`IsActive` = 1
ORDER BY u.`Name` ASC;";
            var rows = await GetDataListAsync<AppUserRow>(SqlQuery);
            return rows.Select(MapRow);
        }

        public async Task<AppUser?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT " + "\r\n" +
@"u.`Id`, u.`Name`, u.`Email`, u.`IsMaster`, u.`IsActive`, u.`RoleId`,
u.`UiLanguage`, u.`DefaultNavGroup`, u.`CreatedAt`, u.`UpdatedAt`, r.`RoleName` AS RoleNameJoin
FROM `TblAppUser` u
INNER JOIN `TblRole` r ON u.`RoleId` = r.`Id`
WHERE u.`Id` = @Id;";
            // When no row matches the id, the result is null and is returned without mapping.
            var row = await GetDataSingleAsync<AppUserRow?>(SqlQuery, new { Id = id });
            if (row == null) return null;
            return MapRow(row);
        }

        /// <summary>
        /// This is the only read that selects `Password` (the stored BCrypt hash), and it maps
        /// straight to `AppUser` without the role join. Email is compared exactly as passed, while
        /// `AddAsync` and `UpdateAsync` store it trimmed and lowercased.
        /// </summary>
        public async Task<AppUser?> GetByEmailForAuthAsync(string email)
        {
            SqlQuery = @"
SELECT `Id`, `Name`, `Email`, `Password`, `IsMaster`, `IsActive`, `RoleId`
FROM `TblAppUser`
WHERE `Email` = @Email;";
            return await GetDataSingleAsync<AppUser?>(SqlQuery, new { Email = email });
        }

        // ── License limits ───────────────────────────────────────────────────

        /// <summary>Max licensed users allowed (0 = unlimited).</summary>
        public int UserLimit => tenantContext.MaxUserLimit;

        /// <summary>Counts all active users that are not POS-only, including masters.</summary>
        public async Task<int> CountLicensedUsersAsync(int? exceptUserId = null)
        {
            // When `@Except` is null, every active non-POS-only user is counted. When an id is
            // given, that row is left out of the count.
            SqlQuery = @"SELECT COUNT(*) FROM `TblAppUser` WHERE `IsActive` = 1 AND `IsPosOnly` = 0 AND (@Except IS NULL OR `Id` <> @Except);";
            return await ExecuteScalarAsync<int>(SqlQuery, new { Except = exceptUserId });
        }

        /// <summary>
        /// A limit of 0 or below skips the check entirely. Otherwise, with limit 5 and 5 licensed
        /// users already counted, `current &gt;= limit` is true and the call throws before any
        /// write.
        /// </summary>
        private async Task EnsureUserSlotAsync(int? exceptUserId = null)
        {
            var limit = UserLimit;
            if (limit <= 0) return;   // 0 = unlimited
            var current = await CountLicensedUsersAsync(exceptUserId);
            if (current >= limit)
                throw new InvalidOperationException($"Your subscription allows {limit} user(s). Contact support to add more users.");
        }

        public async Task<bool> AddAsync(AppUser model)
        {
            // Validation runs first, so the licence check and hashing only see normalised, valid
            // input.
            await ValidateAndOptimizeModelAsync(model);

            // Enforce licensed user limit only if this account will be active
            if (model.IsActive)
                await EnsureUserSlotAsync();

            // Only the BCrypt hash is stored. The plain password in the model goes no further than
            // this call.
            var hashed = BCrypt.Net.BCrypt.HashPassword(model.Password);
            SqlQuery = @"
INSERT INTO `TblAppUser` (`Name`, `Email`, `Password`, `IsMaster`, `IsActive`, `RoleId`, `UiLanguage`, `DefaultNavGroup`)
VALUES (@Name, @Email, @Password, @IsMaster, @IsActive, @RoleId, @UiLanguage, @DefaultNavGroup);";
            return await ExecuteAsync(SqlQuery, new
            {
                model.Name,
                model.Email,
                Password = hashed,
                model.IsMaster,
                model.IsActive,
                model.RoleId,
                model.UiLanguage,
                model.DefaultNavGroup
            }) > 0L;
        }

        public async Task<bool> UpdateAsync(AppUser model)
        {
            // POS-only users can only be edited from POS Setup > POS Staff — this
            // screen filters them from its grid and must not be able to change them.
            SqlQuery = @"SELECT `IsPosOnly` FROM `TblAppUser` WHERE `Id` = @Id;";
            // This check runs before validation, so a POS-only user is rejected without any
            // normalisation or duplicate-email query.
            var isPosOnly = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = model.Id });
            if (isPosOnly) throw new InvalidOperationException($"{model.Name} is a POS-only user. Edit them in POS Setup > POS Staff.");

            await ValidateAndOptimizeModelAsync(model);

            // Re-activating a previously inactive account — check licence slot
            if (model.IsActive)
            {
                SqlQuery = @"SELECT `IsActive` FROM `TblAppUser` WHERE `Id` = @Id;";
                // A slot is only needed when the user goes from inactive to active. An
                // already-active user keeps their existing slot, so saving them never hits the
                // limit.
                var wasActive = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = model.Id });
                if (!wasActive) await EnsureUserSlotAsync(exceptUserId: model.Id);
            }

            // A blank password means "keep the current one", so the second UPDATE below leaves the
            // `Password` column untouched.
            if (!string.IsNullOrWhiteSpace(model.Password))
            {
                var hashed = BCrypt.Net.BCrypt.HashPassword(model.Password);
                SqlQuery = @"
UPDATE `TblAppUser`
SET `Name` = @Name, `Email` = @Email, `Password` = @Password,
    `IsMaster` = @IsMaster, `IsActive` = @IsActive, `RoleId` = @RoleId, `UiLanguage` = @UiLanguage, `DefaultNavGroup` = @DefaultNavGroup
WHERE `Id` = @Id;";
                return await ExecuteAsync(SqlQuery, new
                {
                    model.Id,
                    model.Name,
                    model.Email,
                    Password = hashed,
                    model.IsMaster,
                    model.IsActive,
                    model.RoleId,
                    model.UiLanguage,
                    model.DefaultNavGroup
                }) > 0L;
            }
            SqlQuery = @"
UPDATE `TblAppUser`
SET `Name` = @Name, `Email` = @Email,
    `IsMaster` = @IsMaster, `IsActive` = @IsActive, `RoleId` = @RoleId, `UiLanguage` = @UiLanguage, `DefaultNavGroup` = @DefaultNavGroup
WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new
            {
                model.Id,
                model.Name,
                model.Email,
                model.IsMaster,
                model.IsActive,
                model.RoleId,
                model.UiLanguage,
                model.DefaultNavGroup
            }) > 0L;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            // A non-master is deleted without further checks.
            SqlQuery = "SELECT `IsMaster` FROM `TblAppUser` WHERE `Id` = @Id;";
            var isMaster = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = id });
            if (isMaster)
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblAppUser` WHERE `IsMaster` = 1;";
                // All masters are counted here, active or not. For example, with one active and
                // one inactive master, deleting the active one is allowed because the count is 2.
                if (await ExecuteScalarAsync<int>(SqlQuery) <= 1)
                    throw new InvalidOperationException("Cannot delete the last remaining master user.");
            }

            SqlQuery = "DELETE FROM `TblAppUser` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0L;
        }

        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            if (!isActive)
            {
                SqlQuery = "SELECT `IsMaster` FROM `TblAppUser` WHERE `Id` = @Id;";
                var isMaster = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = id });
                if (isMaster)
                {
                    // Unlike `DeleteAsync`, only active masters count here. Deactivating the sole
                    // active master is refused even if inactive masters exist.
                    SqlQuery = "SELECT COUNT(*) FROM `TblAppUser` WHERE `IsMaster` = 1 AND `IsActive` = 1;";
                    if (await ExecuteScalarAsync<int>(SqlQuery) <= 1)
                        throw new InvalidOperationException("Cannot deactivate the last active master user.");
                }
            }
            else
            {
                // Re-activating — check license
                SqlQuery = "SELECT `IsActive` = 0 AND `IsPosOnly` = 0 FROM `TblAppUser` WHERE `Id` = @Id;";
                // The expression yields true only for a row that is currently inactive and not
                // POS-only. Reactivating a POS-only user therefore never consumes a licence slot,
                // which matches `CountLicensedUsersAsync` excluding them.
                var wasInactive = await ExecuteScalarAsync<bool>(SqlQuery, new { Id = id });
                if (wasInactive) await EnsureUserSlotAsync(exceptUserId: id);
            }

            SqlQuery = "UPDATE `TblAppUser` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
            // The flag is sent as 1 or 0 rather than a bool.
            return await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 }) > 0L;
        }

        /// <summary>
        /// This mutates the passed model, so callers see the trimmed and lowercased values
        /// afterwards. It either throws `InvalidOperationException` or returns true.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(AppUser model)
        {
            model.Name = model.Name?.Trim() ?? string.Empty;
            model.Email = model.Email?.Trim().ToLowerInvariant() ?? string.Empty;
            // Any value other than exactly "ar" is stored as null.
            model.UiLanguage = model.UiLanguage == "ar" ? "ar" : null;   // only 'ar' is stored
            var nav = model.DefaultNavGroup?.Trim();
            // Blank or "Sales" becomes null, and anything longer than 40 characters is cut to its
            // first 40. For example, " Reports " becomes "Reports".
            model.DefaultNavGroup = (string.IsNullOrEmpty(nav) || nav == "Sales") ? null
                : nav.Length > 40 ? nav[..40] : nav;

            if (string.IsNullOrWhiteSpace(model.Name))
                throw new InvalidOperationException("Name is required.");

            if (string.IsNullOrWhiteSpace(model.Email))
                throw new InvalidOperationException("Email is required.");

            if (model.RoleId <= 0)
                throw new InvalidOperationException("A role must be selected.");

            // An `Id` of 0 marks a new user. On updates, a blank password is allowed and skips the
            // length rule below.
            if (model.Id == 0 && string.IsNullOrWhiteSpace(model.Password))
                throw new InvalidOperationException("Password is required for new users.");

            if (!string.IsNullOrWhiteSpace(model.Password) && model.Password.Length < 6)
                throw new InvalidOperationException("Password must be at least 6 characters.");

            // Because the model's own `Id` is excluded, saving a user with an unchanged email
            // doesn't count as a duplicate. For a new user, `Id` 0 excludes nothing.
            SqlQuery = "SELECT COUNT(*) FROM `TblAppUser` WHERE `Email` = @Email AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { Email = model.Email, model.Id }) > 0)
                throw new InvalidOperationException($"A user with email '{model.Email}' already exists.");

            SqlQuery = "SELECT COUNT(*) FROM `TblRole` WHERE `Id` = @RoleId;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { model.RoleId }) == 0)
                throw new InvalidOperationException("The selected role does not exist.");

            return true;
        }

        /// <summary>
        /// `Password` is set to empty because these reads never fetch it. A null joined role name
        /// becomes "" in the attached `Role`.
        /// </summary>
        private static AppUser MapRow(AppUserRow row) => new()
        {
            Id = row.Id,
            Name = row.Name,
            Email = row.Email,
            Password = string.Empty,
            IsMaster = row.IsMaster,
            IsActive = row.IsActive,
            RoleId = row.RoleId,
            UiLanguage = row.UiLanguage,
            DefaultNavGroup = row.DefaultNavGroup,
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt,
            UserRole = new Role { Id = row.RoleId, RoleName = row.RoleNameJoin ?? "" }
        };

        /// <summary>
        /// Its properties match the column names and aliases in the SELECT lists above, including
        /// `RoleNameJoin`, so the rows bind by name.
        /// </summary>
        private class AppUserRow
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public bool IsMaster { get; set; }
            public bool IsActive { get; set; }
            public int RoleId { get; set; }
            public string? UiLanguage { get; set; }
            public string? DefaultNavGroup { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
            public string? RoleNameJoin { get; set; }
        }
    }
}
