/*
 * Loads a tenant user's sign-in context and handles credential checks for company users and admin
 * users. The AttachTenantLoginData methods open a connection from the tenant's
 * HashedConnectionString and run one multi-statement batch through Dapper's QueryMultipleAsync.
 * They read each result set in the order its statement appears and fill a TenantLoginData in
 * place; AttachTenantLoginData then adds plan switches and limits from GetTenantAccessAsync.
 * BuildAllowedBranches turns branch, warehouse and grant rows into a branch-to-warehouse tree.
 * Password change and admin sign-in verify BCrypt hashes, and the admin lookups add region data
 * through HasUaeRegionAsync, with most queries staged in the inherited SqlQuery field just before
 * they run.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UserModels;
using System.Text.Json;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {

      

        /// <summary>
        /// Fills the given TenantLoginData in place from the tenant database. It returns without
        /// doing anything when the object is null or has no connection string, so a caller cannot
        /// tell a skipped load from a completed one.
        /// </summary>
        private async Task AttachTenantLoginDataOld(TenantLoginData? tenantLoginData)
        {
            try
            {
                if (tenantLoginData == null)
                {
                    return;
                }
                //Validation Start
                if (string.IsNullOrEmpty(tenantLoginData.HashedConnectionString))
                {
                    return;
                }
                //Validation End

                SqlQuery = @"SELECT ri.* FROM `tblappuser` u
LEFT JOIN tblrole r ON r.Id=u.RoleId
LEFT JOIN tblroleright ri ON ri.RoleId=r.Id WHERE u.id=@UserId;
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
ORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;
SELECT * FROM TblCountries WHERE IsActive=1;
SELECT * FROM TblRegions;
SELECT * FROM TblCities;
SELECT * FROM TblPaymentMode;
SELECT * FROM TblPaymentTerm;
SELECT * FROM TblClientType;
SELECT * FROM TblTaxTemplate;
SELECT * FROM TblBranch;
SELECT * FROM TblWarehouse;
SELECT * FROM TblPreference LIMIT 1;
SELECT * FROM TblVoucherTypeCustomFieldConfig;
";

                // DapperConnection builds the connection from the tenant's HashedConnectionString,
                // and @UserId is the only parameter the batch binds; the connection and the reader
                // are disposed when their blocks end.
                using (var cn = DapperConnection(tenantLoginData.HashedConnectionString))
                {
                    using (var multi = await cn.QueryMultipleAsync(SqlQuery, new { UserId = tenantLoginData.TenantAppUserId }))
                    {
                        tenantLoginData.Rights = multi.Read<RoleRight>().ToList();
                        tenantLoginData.TenantCurrencies = multi.Read<FiscalApp.Models.MasterModels.TenantCurrency>().ToList();
                        tenantLoginData.ActiveCountries = multi.Read<Country>().ToList();
                        tenantLoginData.Regions = multi.Read<Region>().ToList();
                        tenantLoginData.Cities = multi.Read<City>().ToList();
                        tenantLoginData.PaymentModes = multi.Read<FiscalApp.Models.MasterModels.PaymentMode>().ToList();
                        tenantLoginData.PaymentTerms = multi.Read<FiscalApp.Models.MasterModels.PaymentTerm>().ToList();
                        tenantLoginData.ClientTypes = multi.Read<FiscalApp.Models.MasterModels.ClientType>().ToList();
                        tenantLoginData.Taxes = multi.Read<FiscalApp.Models.MasterModels.TaxTemplate>().ToList();
                        tenantLoginData.preference = (await multi.ReadFirstOrDefaultAsync<FiscalApp.Models.CommonModels.Preference>())?.WithoutSecrets();

                        tenantLoginData.CustomFields = multi.Read<FiscalApp.Models.MasterModels.VoucherTypeCustomFieldConfig>().ToList();
                         
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Works like AttachTenantLoginDataOld, but the batch also returns the user's all-branch
        /// flag, the branch and warehouse masters and the per-user grant rows, which are folded
        /// into AllowedBranches.
        /// </summary>
        private async Task AttachTenantLoginDataOld1(TenantLoginData? tenantLoginData)
        {
            try
            {
                if (tenantLoginData == null)
                {
                    return;
                }
                //Validation Start
                if (string.IsNullOrEmpty(tenantLoginData.HashedConnectionString))
                {
                    return;
                }
                //Validation End

                SqlQuery = @"SELECT ri.* FROM `tblappuser` u
LEFT JOIN tblrole r ON r.Id=u.RoleId
LEFT JOIN tblroleright ri ON ri.RoleId=r.Id WHERE u.id=@UserId;
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
ORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;
SELECT * FROM TblCountries WHERE IsActive=1;
SELECT * FROM TblRegions;
SELECT * FROM TblCities;
SELECT * FROM TblPaymentMode;
SELECT * FROM TblPaymentTerm;
SELECT * FROM TblClientType;
SELECT * FROM TblTaxTemplate;
SELECT * FROM TblPreference LIMIT 1;
SELECT * FROM TblVoucherTypeCustomFieldConfig;
SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;
SELECT * FROM `TblBranch`;
SELECT * FROM `TblWarehouse`;
SELECT * FROM `TblUserBranchAccess` WHERE `UserId` = @UserId;
SELECT * FROM `TblUserWarehouseAccess` WHERE `UserId` = @UserId;
";

                using (var cn = DapperConnection(tenantLoginData.HashedConnectionString))
                {
                    // Dapper's grid reader hands out result sets strictly in sequence, so each
                    // Read call below must sit at the same position as its SELECT in the batch;
                    // adding or moving a statement means moving the matching Read as well.
                    using (var multi = await cn.QueryMultipleAsync(SqlQuery, new { UserId = tenantLoginData.TenantAppUserId }))
                    {
                        tenantLoginData.Rights = multi.Read<RoleRight>().ToList();
                        tenantLoginData.TenantCurrencies = multi.Read<FiscalApp.Models.MasterModels.TenantCurrency>().ToList();
                        tenantLoginData.ActiveCountries = multi.Read<Country>().ToList();
                        tenantLoginData.Regions = multi.Read<Region>().ToList();
                        tenantLoginData.Cities = multi.Read<City>().ToList();
                        tenantLoginData.PaymentModes = multi.Read<FiscalApp.Models.MasterModels.PaymentMode>().ToList();
                        tenantLoginData.PaymentTerms = multi.Read<FiscalApp.Models.MasterModels.PaymentTerm>().ToList();
                        tenantLoginData.ClientTypes = multi.Read<FiscalApp.Models.MasterModels.ClientType>().ToList();
                        tenantLoginData.Taxes = multi.Read<FiscalApp.Models.MasterModels.TaxTemplate>().ToList();

                        tenantLoginData.preference = (await multi.ReadFirstOrDefaultAsync<FiscalApp.Models.CommonModels.Preference>())?.WithoutSecrets();

                        tenantLoginData.CustomFields = multi.Read<FiscalApp.Models.MasterModels.VoucherTypeCustomFieldConfig>().ToList();

                        // Branch / warehouse allowed set for this user + role
                        var hasAll = await multi.ReadFirstOrDefaultAsync<bool>();
                        var allBranches = multi.Read<FiscalApp.Models.MasterModels.Branch>().ToList();
                        var allWarehouses = multi.Read<FiscalApp.Models.MasterModels.Warehouse>().ToList();
                        var branchGrants = multi.Read<UserBranchAccessRow>().ToList();
                        var warehouseGrants = multi.Read<UserWarehouseAccessRow>().ToList();
                        tenantLoginData.AllowedBranches = BuildAllowedBranches(hasAll, allBranches, allWarehouses, branchGrants, warehouseGrants);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Extends the AttachTenantLoginDataOld1 batch with the user's name joined onto the rights
        /// query, plus a final statement for the role's DefaultLandingRoute.
        /// </summary>
        private async Task AttachTenantLoginData222(TenantLoginData? tenantLoginData)
        {
            try
            {
                if (tenantLoginData == null)
                {
                    return;
                }
                //Validation Start
                if (string.IsNullOrEmpty(tenantLoginData.HashedConnectionString))
                {
                    return;
                }
                //Validation End

                SqlQuery = @"SELECT ri.*,u.Name UserName FROM `tblappuser` u
LEFT JOIN tblrole r ON r.Id=u.RoleId
LEFT JOIN tblroleright ri ON ri.RoleId=r.Id WHERE u.id=@UserId;
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
ORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;
SELECT * FROM TblCountries WHERE IsActive=1;
SELECT * FROM TblRegions;
SELECT * FROM TblCities;
SELECT * FROM TblPaymentMode;
SELECT * FROM TblPaymentTerm;
SELECT * FROM TblClientType;
SELECT * FROM TblTaxTemplate;
SELECT * FROM TblPreference LIMIT 1;
SELECT * FROM TblVoucherTypeCustomFieldConfig;
SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;
SELECT * FROM `TblBranch`;
SELECT * FROM `TblWarehouse`;
SELECT * FROM `TblUserBranchAccess` WHERE `UserId` = @UserId;
SELECT * FROM `TblUserWarehouseAccess` WHERE `UserId` = @UserId;
SELECT r.`DefaultLandingRoute` FROM `tblappuser` u LEFT JOIN `tblrole` r ON r.`Id` = u.`RoleId` WHERE u.`Id` = @UserId;
";

                using (var cn = DapperConnection(tenantLoginData.HashedConnectionString))
                {
                    using (var multi = await cn.QueryMultipleAsync(SqlQuery, new { UserId = tenantLoginData.TenantAppUserId }))
                    {
                        var rightsRow = (await multi.ReadAsync<RoleRightWithUserName>()).ToList();
                        tenantLoginData.Rights = multi.Read<RoleRight>().ToList();
                        tenantLoginData.UserName = rightsRow.FirstOrDefault()?.UserName;
                        tenantLoginData.TenantCurrencies = multi.Read<FiscalApp.Models.MasterModels.TenantCurrency>().ToList();
                        tenantLoginData.ActiveCountries = multi.Read<Country>().ToList();
                        tenantLoginData.Regions = multi.Read<Region>().ToList();
                        tenantLoginData.Cities = multi.Read<City>().ToList();
                        tenantLoginData.PaymentModes = multi.Read<FiscalApp.Models.MasterModels.PaymentMode>().ToList();
                        tenantLoginData.PaymentTerms = multi.Read<FiscalApp.Models.MasterModels.PaymentTerm>().ToList();
                        tenantLoginData.ClientTypes = multi.Read<FiscalApp.Models.MasterModels.ClientType>().ToList();
                        tenantLoginData.Taxes = multi.Read<FiscalApp.Models.MasterModels.TaxTemplate>().ToList();

                        tenantLoginData.preference = (await multi.ReadFirstOrDefaultAsync<FiscalApp.Models.CommonModels.Preference>())?.WithoutSecrets();

                        tenantLoginData.CustomFields = multi.Read<FiscalApp.Models.MasterModels.VoucherTypeCustomFieldConfig>().ToList();

                        // Branch / warehouse allowed set for this user + role
                        var hasAll = await multi.ReadFirstOrDefaultAsync<bool>();
                        var allBranches = multi.Read<FiscalApp.Models.MasterModels.Branch>().ToList();
                        var allWarehouses = multi.Read<FiscalApp.Models.MasterModels.Warehouse>().ToList();
                        var branchGrants = multi.Read<UserBranchAccessRow>().ToList();
                        var warehouseGrants = multi.Read<UserWarehouseAccessRow>().ToList();
                        tenantLoginData.AllowedBranches = BuildAllowedBranches(hasAll, allBranches, allWarehouses, branchGrants, warehouseGrants);
                        // When the user has no role, the LEFT JOIN in the last statement yields a
                        // row with a null route; when the user id is unknown it yields no row.
                        // Both cases leave DefaultLandingRoute null.
                        tenantLoginData.DefaultLandingRoute = await multi.ReadFirstOrDefaultAsync<string?>();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Fills the given TenantLoginData in place. One batch on the tenant database supplies
        /// rights, reference lists, preference, custom fields, branch access, landing route, user
        /// name and language settings, then a separate GetTenantAccessAsync call supplies plan
        /// flags and limits. On a null object or an empty HashedConnectionString it returns early
        /// and touches none of these properties.
        /// </summary>
        private async Task AttachTenantLoginData(TenantLoginData? tenant)
        {
            try
            {
                if (tenant == null) return;
                if (string.IsNullOrEmpty(tenant.HashedConnectionString)) return;

                SqlQuery = @"SELECT ri.* FROM `tblappuser` u
LEFT JOIN tblrole r ON r.Id=u.RoleId
LEFT JOIN tblroleright ri ON ri.RoleId=r.Id WHERE u.id=@UserId;
SELECT tc.`Id`, tc.`CurrencyId`, tc.`ExchangeRate`, tc.`IsBaseCurrency`,
       tc.`CreatedAt`, tc.`UpdatedAt`,
       c.`Code` AS CurrencyCode, c.`Name` AS CurrencyName, c.`Symbol` AS CurrencySymbol
FROM `TblTenantCurrency` tc
INNER JOIN `TblCurrency` c ON tc.`CurrencyId` = c.`Id`
ORDER BY tc.`IsBaseCurrency` DESC, c.`Name` ASC;
SELECT * FROM TblCountries WHERE IsActive=1;
SELECT * FROM TblRegions;
SELECT * FROM TblCities;
SELECT * FROM TblPaymentMode;
SELECT * FROM TblPaymentTerm;
SELECT * FROM TblClientType;
SELECT * FROM TblTaxTemplate;
SELECT * FROM TblPreference LIMIT 1;
SELECT * FROM TblVoucherTypeCustomFieldConfig;
SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;
SELECT * FROM `TblBranch`;
SELECT * FROM `TblWarehouse`;
SELECT * FROM `TblUserBranchAccess` WHERE `UserId` = @UserId ORDER BY IsDefault DESC;
SELECT * FROM `TblUserWarehouseAccess` WHERE `UserId` = @UserId ORDER BY IsDefault DESC;
SELECT r.`DefaultLandingRoute` FROM `tblappuser` u LEFT JOIN `tblrole` r ON r.`Id` = u.`RoleId` WHERE u.`Id` = @UserId;
SELECT `Name` FROM `tblappuser` WHERE `Id` = @UserId;
SELECT * FROM `tblappuser` WHERE `Id` = @UserId;
";

                // The two using statements stack, so the reader is disposed before the connection.
                // Both grant queries sort IsDefault DESC, so when several rows exist for one
                // branch, the FirstOrDefault in BuildAllowedBranches meets a default row first.
                using (var cn = DapperConnection(tenant.HashedConnectionString))
                using (var multi = await cn.QueryMultipleAsync(SqlQuery, new { UserId = tenant.TenantAppUserId }))
                {
                    // Rights comes through LEFT JOINs, so a user with no role, or a role with no
                    // rights, yields one all-null row mapped to a RoleRight instead of an empty
                    // list. An unknown user id yields an empty list.
                    tenant.Rights = multi.Read<RoleRight>().ToList();
                    // Currencies arrive with the base currency first and then by currency name,
                    // following the ORDER BY on the second statement.
                    tenant.TenantCurrencies = multi.Read<FiscalApp.Models.MasterModels.TenantCurrency>().ToList();
                    tenant.ActiveCountries = multi.Read<Country>().ToList();
                    tenant.Regions = multi.Read<Region>().ToList();
                    tenant.Cities = multi.Read<City>().ToList();
                    tenant.PaymentModes = multi.Read<FiscalApp.Models.MasterModels.PaymentMode>().ToList();
                    tenant.PaymentTerms = multi.Read<FiscalApp.Models.MasterModels.PaymentTerm>().ToList();
                    tenant.ClientTypes = multi.Read<FiscalApp.Models.MasterModels.ClientType>().ToList();
                    tenant.Taxes = multi.Read<FiscalApp.Models.MasterModels.TaxTemplate>().ToList();
                    // ReadFirstOrDefaultAsync leaves preference null when TblPreference has no
                    // row; otherwise WithoutSecrets is applied before the value is stored on the
                    // login data.
                    tenant.preference = (await multi.ReadFirstOrDefaultAsync<FiscalApp.Models.CommonModels.Preference>())?.WithoutSecrets();
                    tenant.CustomFields = multi.Read<FiscalApp.Models.MasterModels.VoucherTypeCustomFieldConfig>().ToList();

                    // hasAll is false when the user row is missing, because
                    // ReadFirstOrDefaultAsync<bool> returns default(bool) for an empty result set.
                    var hasAll = await multi.ReadFirstOrDefaultAsync<bool>();
                    var allBranches = multi.Read<FiscalApp.Models.MasterModels.Branch>().ToList();
                    var allWarehouses = multi.Read<FiscalApp.Models.MasterModels.Warehouse>().ToList();
                    var branchGrants = multi.Read<UserBranchAccessRow>().ToList();
                    var warehouseGrants = multi.Read<UserWarehouseAccessRow>().ToList();
                    // AllowedBranches lists every branch, allowed or not, so callers must check
                    // IsAllowed on each branch and warehouse node.
                    tenant.AllowedBranches = BuildAllowedBranches(hasAll, allBranches, allWarehouses, branchGrants, warehouseGrants);
                    // DefaultLandingRoute, UserName and the language row each come from a
                    // statement keyed by @UserId, so an unknown user leaves all of them null.
                    tenant.DefaultLandingRoute = await multi.ReadFirstOrDefaultAsync<string?>();
                    tenant.UserName = await multi.ReadFirstOrDefaultAsync<string?>();
                    // The full tblappuser row is mapped onto UserLanguageRow, and Dapper fills
                    // only properties whose names match its columns. A missing row makes auth
                    // null, which leaves UiLanguage and DefaultNavGroup null.
                    var auth = await multi.ReadFirstOrDefaultAsync<UserLanguageRow?>();
                    tenant.UiLanguage = auth?.UiLanguage;
                    tenant.DefaultNavGroup = auth?.DefaultNavGroup;
                }

                // Runs after the reader and connection have been disposed, and a null SecretCode
                // is passed as an empty string. When access comes back null, the feature flags
                // fall to false, the branch and user limits to 0, and the van and employee limits
                // to -1.
                var access = await GetTenantAccessAsync(tenant.CompanyId, tenant.SecretCode ?? "");
                tenant.PlanPosEnabled = access?.PosEnabled ?? false;
                tenant.PlanFixedAssetsEnabled = access?.FixedAssetsEnabled ?? false;
                tenant.PlanPayrollEnabled = access?.PayrollEnabled ?? false;
                tenant.PlanMaxBranchLimit = access?.MaxBranchLimit ?? 0;
                tenant.PlanMaxUserLimit = access?.MaxUserLimit ?? 0;
                tenant.PlanMaxVanLimit = access?.MaxVanLimit ?? -1;
                tenant.PlanMaxEmployeeLimit = access?.MaxEmployeeLimit ?? -1;

            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying only the message text; the original
                // exception type and stack trace are not attached to it.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Combines the branch master list, the warehouse master list and the user's per-row
        /// grants into the UI tree (branch → warehouses). HasAllBranchAccess is the grand
        /// overrule: every branch and every warehouse reads as allowed.
        /// </summary>
        private List<AllowedBranchAccess> BuildAllowedBranches(bool hasAllBranchAccess, List<FiscalApp.Models.MasterModels.Branch> allBranches, List<FiscalApp.Models.MasterModels.Warehouse> allWarehouses, List<UserBranchAccessRow> branchGrants, List<UserWarehouseAccessRow> warehouseGrants)
        {
            // The output follows allBranches order with one node per branch. Warehouses whose
            // BranchId matches no branch never appear, and a branch without warehouses gets an
            // empty Warehouses list.
            var list = new List<AllowedBranchAccess>();
            foreach (var branch in allBranches)
            {
                // Only the first grant for a branch is used. With the IsDefault DESC ordering from
                // AttachTenantLoginData, a default grant wins over non-default duplicates.
                var grant = branchGrants.FirstOrDefault(g => g.BranchId == branch.Id);
                bool branchAllowed = hasAllBranchAccess || grant != null;
                // IsDefault comes only from a grant row, even when hasAllBranchAccess allows the
                // branch without one. An all-access user with no grant rows therefore has no
                // default branch.
                bool branchDefault = grant?.IsDefault ?? false;
                var warehouses = allWarehouses.Where(w => w.BranchId == branch.Id).ToList();
                var whList = new List<AllowedWarehouseAccess>();
                foreach (var wh in warehouses)
                {
                    // A warehouse is allowed by the all-access flag, by its branch grant's
                    // AllWarehouses, or by a warehouse grant naming both this warehouse and this
                    // branch. Example: without all-access, branch 5 is granted with AllWarehouses
                    // false and the only warehouse grant is (warehouse 9, branch 5); warehouse 9
                    // is allowed and warehouse 10 under branch 5 is not. A warehouse grant alone
                    // marks the warehouse allowed while its branch stays not allowed.
                    bool whAllowed = hasAllBranchAccess || (grant?.AllWarehouses == true) || warehouseGrants.Any(wg => wg.WarehouseId == wh.Id && wg.BranchId == branch.Id);
                    // Repeats the match from the line above to read IsDefault. Each lookup scans
                    // the whole grant list, so the work grows with warehouses times grants.
                    var whGrant = warehouseGrants.FirstOrDefault(wg => wg.WarehouseId == wh.Id && wg.BranchId == branch.Id);
                    bool whDefault = whGrant?.IsDefault ?? false;
                    // Null warehouse and branch codes become empty strings; names and IsActive are
                    // copied as stored.
                    whList.Add(new AllowedWarehouseAccess
                    {
                        Id = wh.Id,
                        Code = wh.Code ?? "",
                        Name = wh.Name,
                        BranchId = branch.Id,
                        IsAllowed = whAllowed,
                        IsDefault = whDefault,
                        IsActive = wh.IsActive
                    });
                }
                list.Add(new AllowedBranchAccess
                {
                    BranchId = branch.Id,
                    BranchCode = branch.Code ?? "",
                    BranchName = branch.Name,
                    IsAllowed = branchAllowed,
                    IsDefault = branchDefault,
                    Warehouses = whList
                });
            }
            return list;
        }

        /// <summary>
        /// Changes a company user's password. Failed input checks throw InvalidOperationException,
        /// a wrong current password returns false without throwing, and true means the UPDATE
        /// touched at least one row.
        /// </summary>
        public async Task<bool> ChangePasswordAsync(string email, string currentPassword, string newPassword)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("Email is required.");
            if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
                throw new InvalidOperationException("Current and new password are both required.");
            // Only the length is checked, counted in UTF-16 chars: "abcdefgh" (8) passes and
            // "abcdefg" (7) throws.
            if (newPassword.Length < 8) throw new InvalidOperationException("New password must be at least 8 characters.");

            // The email is matched exactly as given, without trimming, and only active users
            // qualify.
            SqlQuery = "SELECT `Id`, `Password` FROM `TblCompanyUser` WHERE `Email` = @Email AND `IsActive` = 1;";
            var user = await GetDataSingleAsync<(int Id, string Password)?>(SqlQuery, new { Email = email });
            // An inactive user and an unknown email both end here with the same "User not found."
            // message.
            if (user == null) throw new InvalidOperationException("User not found.");

            // BCrypt.Verify reads the salt and cost from the stored hash string, so no separate
            // salt column is needed.
            if (!BCrypt.Net.BCrypt.Verify(currentPassword, user.Value.Password))
                return false;

            // HashPassword creates a fresh salt with the library's default work factor, and the
            // whole BCrypt string is what gets stored.
            var newHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
            SqlQuery = "UPDATE `TblCompanyUser` SET `Password` = @NewHash WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery, new { Id = user.Value.Id, NewHash = newHash });
            return rows > 0;
        }


        /// <summary>
        /// Returns the admin on success and null on every failure: blank email, empty password,
        /// unknown or inactive email, missing hash or wrong password. A whitespace-only password is
        /// not rejected up front, because only IsNullOrEmpty is applied to it.
        /// </summary>
        public async Task<AdminUser?> AuthenticateAdminAsync(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return null;

            SqlQuery = "SELECT * FROM `TblAdminUser` WHERE `Email` = @Email AND `IsActive` = 1;";
            var admin = await GetDataSingleAsync<AdminUser>(SqlQuery, new { Email = email.Trim() });
            if (admin == null || string.IsNullOrEmpty(admin.PasswordHash) || !BCrypt.Net.BCrypt.Verify(password, admin.PasswordHash))
                return null;

            // LastLoginAt is stamped with the database server's UTC_TIMESTAMP, and only after the
            // password check has passed.
            await ExecuteAsync("UPDATE `TblAdminUser` SET `LastLoginAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;", new { admin.Id });
            // The hash is cleared before the region lookup, which needs only admin.Id.
            admin.PasswordHash = null; // never send back over the wire

            admin.HasUaeRegion = await HasUaeRegionAsync(admin.Id);

            return admin;
        }

        /// <summary>
        /// True when any active region assigned to the admin has a name accepted by
        /// AdminUser.IsUaeRegionName. No assignments, or only inactive regions, give false.
        /// </summary>
        private async Task<bool> HasUaeRegionAsync(int adminId)
        {
            var names = await GetDataListAsync<string>(@"
SELECT r.`Name` FROM `TblAdminUserRegion` ur INNER JOIN `TblAdminRegion` r ON r.`Id` = ur.`RegionId`
WHERE ur.`AdminUserId` = @Id AND r.`IsActive` = 1;", new { Id = adminId });
            return names.Any(AdminUser.IsUaeRegionName);
        }

        /// <summary>
        /// Reloads an admin by id with a narrow column list, so PasswordHash is not filled from
        /// this query. Returns null when no row exists, or when IsActive is false and IsSuperUser
        /// is not true.
        /// </summary>
        public async Task<AdminUser?> GetActiveAdminByIdAsync(int id)
        {
            SqlQuery = "SELECT `Id`, `Name`, `Email`, `IsActive`, `LastLoginAt`, `CreatedAt` FROM `TblAdminUser` WHERE `Id` = @Id;";
            var admin = await GetDataSingleAsync<AdminUser>(SqlQuery, new { Id = id });
            if (admin == null || (!admin.IsActive && !admin.IsSuperUser)) return null;

            SqlQuery = "SELECT `RegionId` FROM `TblAdminUserRegion` WHERE `AdminUserId` = @Id;";
            admin.RegionIds = (await GetDataListAsync<int>(SqlQuery, new { Id = id })).ToList();
            // The && short-circuits, so with no region ids the second query is skipped and
            // HasUaeRegion is false. RegionIds includes inactive regions while HasUaeRegionAsync
            // counts only active ones, so a non-empty RegionIds can still give false.
            admin.HasUaeRegion = admin.RegionIds.Any() && await HasUaeRegionAsync(id);
            return admin;
        }


    }
}
