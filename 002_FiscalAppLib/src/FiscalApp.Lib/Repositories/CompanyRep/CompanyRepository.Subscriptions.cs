/*
 * Manages subscription plans and company subscriptions in the master database, resolves a tenant's
 * connection string and feature limits, and signs company users in against the master user table
 * while logging each login in the tenant's own database. Plan and subscription writes first clamp
 * or reject bad counts, then write the subscription row and copy the plan-plus-extra limits onto
 * TblCompanies; the newer paths do this inside one transaction. Login reads the user, company and
 * subscription in one query, then checks the BCrypt hash, the company's active flag and the expiry
 * date, and records a TblUserLoginLog row whose Id the client later passes to EndTenantLoginAsync.
 * Many methods set the shared SqlQuery field just before calling a base helper. The generic
 * UpdateAsync reads the NonUpdatableKeys and ConditionString fields, which
 * AddOrUpdateCompanyUserFromTenantAppUser sets right before calling it.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        /// <summary>
        /// Returns the tenant's connection string and effective limits only when the id, the secret
        /// code and the active flag all match and the company has a current subscription. Because
        /// of the INNER JOIN, a company with no active subscription ending today or later yields no
        /// row.
        /// </summary>
        public async Task<FiscalApp.Lib.Repositories.MultiTenancyRep.TenantAccess?> GetTenantAccessAsync(int id, string secretCode)
        {
            // The select lists are ordered from the richest column set down to the barest. In the
            // first, a plan with MaxBranchLimit 3 and a subscription with ExtraBranches 2 gives 5.
            // With no plan row and no company value, the branch limit falls back to 1 and the user
            // limit to 5, plus any extras. A null plan van or employee limit comes back as -1.
            string[] selects =
            {
                "COALESCE(p.EnablePos, 0) AS PosEnabled, COALESCE(p.EnableFixedAssets, 0) AS FixedAssetsEnabled, COALESCE(p.EnablePayroll, 0) AS PayrollEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) + COALESCE(s.ExtraBranches, 0) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) + COALESCE(s.ExtraUsers, 0) AS MaxUserLimit, CASE WHEN p.MaxVanLimit IS NULL THEN -1 ELSE p.MaxVanLimit + COALESCE(s.ExtraVans, 0) END AS MaxVanLimit, CASE WHEN p.MaxEmployeeLimit IS NULL THEN -1 ELSE p.MaxEmployeeLimit + COALESCE(s.ExtraEmployees, 0) END AS MaxEmployeeLimit",
                "COALESCE(p.EnablePos, 0) AS PosEnabled, COALESCE(p.EnableFixedAssets, 0) AS FixedAssetsEnabled, COALESCE(p.EnablePayroll, 0) AS PayrollEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) + COALESCE(s.ExtraBranches, 0) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) + COALESCE(s.ExtraUsers, 0) AS MaxUserLimit",
                "COALESCE(p.EnablePos, 0) AS PosEnabled, COALESCE(p.EnableFixedAssets, 0) AS FixedAssetsEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) + COALESCE(s.ExtraBranches, 0) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) + COALESCE(s.ExtraUsers, 0) AS MaxUserLimit",
                "COALESCE(p.EnablePos, 0) AS PosEnabled, COALESCE(p.EnableFixedAssets, 0) AS FixedAssetsEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) AS MaxUserLimit",
                "COALESCE(p.EnablePos, 0) AS PosEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) AS MaxUserLimit",
                "0 AS PosEnabled, COALESCE(p.MaxBranchLimit, c.MaxBranchLimit, 1) AS MaxBranchLimit, COALESCE(p.MaxUserLimit, c.MaxUserLimit, 5) AS MaxUserLimit"
            };
            // Tries each select list in turn and returns on the first query that runs without a
            // MySqlException.
            for (var attempt = 0; attempt < selects.Length; attempt++)
            {
                // The try holds the return, so the loop only moves on to the next, smaller column
                // set when a query throws.
                try
                {
                    // The subquery picks one subscription: Status 1, EndDate today or later in
                    // UTC, the latest EndDate first, with ties going to the highest Id. Matching
                    // no row yields the helper's default.
                    return await GetDataSingleAsync<FiscalApp.Lib.Repositories.MultiTenancyRep.TenantAccess>($"SELECT c.DbConnectionString AS ConnectionString, {selects[attempt]} " +
                        @"
FROM TblCompanies c
INNER JOIN TblCompanySubscriptions s ON s.Id = (
    SELECT s2.Id FROM TblCompanySubscriptions s2
    WHERE s2.CompanyId = c.Id AND s2.Status = 1 AND s2.EndDate >= UTC_DATE()
    ORDER BY s2.EndDate DESC, s2.Id DESC LIMIT 1)
LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
WHERE c.Id = @id AND c.SecretCode = @secretCode AND COALESCE(c.IsActive, 1) = 1", new { id, secretCode });
                }
                catch (MySqlException) when (attempt < selects.Length - 1)
                {
                    // An older database may not have the newer plan columns yet.
                }
            }
            // Every pass through the loop either returns or rethrows on the last attempt, so this
            // line only satisfies the compiler.
            return null;
        }
        /// <summary>
        /// Inserts a plan after clamping its counts and prices, and returns true when a row was
        /// written.
        /// </summary>
        public async Task<bool> AddSubscriptionPlanAsync(SubscriptionPlan plan)
        {
            // A limit below 1 becomes 1, so a plan sent with MaxBranchLimit 0 is stored with 1.
            if (plan.MaxBranchLimit < 1) plan.MaxBranchLimit = 1;
            if (plan.MaxUserLimit < 1) plan.MaxUserLimit = 1;
            if (plan.ExtraBranchPrice < 0) plan.ExtraBranchPrice = 0;
            if (plan.ExtraUserPrice < 0) plan.ExtraUserPrice = 0;
            // Clamps the van and employee fields in place on the same object that is then bound to
            // the INSERT.
            NormalizeVanEmployeeLimits(plan);
            SqlQuery = @"INSERT INTO TblSubscriptionPlans
                                 (PlanName,MaxBranchLimit,MaxUserLimit,Price,BillingCycle,EnablePos,EnableFixedAssets,EnablePayroll,ExtraBranchPrice,ExtraUserPrice,
                                  MaxVanLimit,MaxEmployeeLimit,ExtraVanPrice,ExtraEmployeePrice)
                                 VALUES
                                 (@PlanName,@MaxBranchLimit,@MaxUserLimit,@Price,@BillingCycle,@EnablePos,@EnableFixedAssets,@EnablePayroll,@ExtraBranchPrice,@ExtraUserPrice,
                                  @MaxVanLimit,@MaxEmployeeLimit,@ExtraVanPrice,@ExtraEmployeePrice) ;";
            // Dapper binds every @name in the statement to the like-named property of plan.
            return await ExecuteAsync(SqlQuery, plan) > 0;

        }
        /// <summary>
        /// Overwrites every plan column for the given Id. Returns false when no row has that Id.
        /// </summary>
        public async Task<bool> UpdateSubscriptionPlanAsync(SubscriptionPlan plan)
        {
            if (plan.MaxBranchLimit < 1) plan.MaxBranchLimit = 1;
            if (plan.MaxUserLimit < 1) plan.MaxUserLimit = 1;
            NormalizeVanEmployeeLimits(plan);
            SqlQuery = @"UPDATE TblSubscriptionPlans SET PlanName=@PlanName, MaxBranchLimit=@MaxBranchLimit, MaxUserLimit=@MaxUserLimit, Price=@Price, BillingCycle=@BillingCycle, EnablePos=@EnablePos, EnableFixedAssets=@EnableFixedAssets, EnablePayroll=@EnablePayroll, ExtraBranchPrice=@ExtraBranchPrice, ExtraUserPrice=@ExtraUserPrice, MaxVanLimit=@MaxVanLimit, MaxEmployeeLimit=@MaxEmployeeLimit, ExtraVanPrice=@ExtraVanPrice, ExtraEmployeePrice=@ExtraEmployeePrice WHERE Id = @Id";
            return await ExecuteAsync(SqlQuery, plan) > 0;
        }
        /// <summary>
        /// Raises negative van and employee limits and prices to 0. A null limit stays null because
        /// a lifted comparison with null is false, and callers read null as "no limit", so the
        /// value is not turned into a 0 cap.
        /// </summary>
        private static void NormalizeVanEmployeeLimits(SubscriptionPlan plan)
        {
            if (plan.MaxVanLimit < 0) plan.MaxVanLimit = 0;
            if (plan.MaxEmployeeLimit < 0) plan.MaxEmployeeLimit = 0;
            if (plan.ExtraVanPrice < 0) plan.ExtraVanPrice = 0;
            if (plan.ExtraEmployeePrice < 0) plan.ExtraEmployeePrice = 0;
        }

        /// <summary>
        /// Returns every plan row, mapped column by column onto SubscriptionPlan.
        /// </summary>
        public async Task<IEnumerable<SubscriptionPlan>> GetAllPlansAsync()
        {
            SqlQuery = "SELECT * FROM TblSubscriptionPlans";
            return await GetDataListAsync<SubscriptionPlan>(SqlQuery);
        }
        /// <summary>
        /// Returns the plan with this Id, or the helper's default when none matches. The assign
        /// methods treat that result as "plan not found".
        /// </summary>
        public async Task<SubscriptionPlan> GetPlanByIdAsync(int id)
        {
            SqlQuery = "SELECT * FROM TblSubscriptionPlans WHERE Id=@id";
            return await GetDataSingleAsync<SubscriptionPlan>(SqlQuery, new { id });
        }


        /// <summary>
        /// Assigns a plan without add-ons and without a transaction. The subscription and company
        /// writes are separate statements, so a failure between them keeps the first write.
        /// </summary>
        async Task<bool> AssignSubscriptionPlanToCompanyAsyncOld(int companyId, CompanySubscription subscription)
        {
            if (subscription == null) throw new Exception("Invalid data!!!");
            if (subscription.PlanId < 1)
                throw new Exception("Invalid Plan!!!");
            var cny = await GetByIdAsync(companyId);
            if (cny == null) throw new Exception("Invalid company!!!");
            var plan = await GetPlanByIdAsync(subscription.PlanId);
            if (plan == null) throw new Exception("Invalid Plan!!!");

            // A company that already has a current subscription has that row overwritten;
            // otherwise a new row is inserted.
            if (cny.CurrentSubscription != null)
            {
                SqlQuery = "UPDATE TblCompanySubscriptions SET PlanId=@PlanId,StartDate=@StartDate,EndDate=@EndDate,IsAutoRenew=@IsAutoRenew,Status=@Status WHERE Id=@id";
                await ExecuteAsync(SqlQuery, new
                {
                    PlanId = subscription.PlanId,
                    StartDate = subscription.StartDate,
                    EndDate = subscription.EndDate,
                    IsAutoRenew = subscription.IsAutoRenew,
                    Status = subscription.Status,
                    id = cny.CurrentSubscription.SubscriptionId
                });
            }
            else
            {
                SqlQuery = @"INSERT INTO TblCompanySubscriptions 
(CompanyId, PlanId, StartDate, EndDate, IsAutoRenew, Status) 
VALUES 
(@companyId, @PlanId, @StartDate, @EndDate, @IsAutoRenew, @Status);";
                await ExecuteAsync(SqlQuery, new
                {
                    companyId = companyId,
                    PlanId = subscription.PlanId,
                    StartDate = subscription.StartDate,
                    EndDate = subscription.EndDate,
                    IsAutoRenew = subscription.IsAutoRenew,
                    Status = subscription.Status
                });
            }
            // Copies the plan's bare limits onto the company. The method's result reflects only
            // this last UPDATE.
            SqlQuery = "UPDATE TblCompanies SET MaxBranchLimit=@MaxBranchLimit,MaxUserLimit=@MaxUserLimit WHERE Id=@id";
            return await ExecuteAsync(SqlQuery, new
            {
                MaxBranchLimit = plan.MaxBranchLimit,
                MaxUserLimit = plan.MaxUserLimit,
                id = companyId
            }) > 0;
        }
        /// <summary>
        /// Validates the input, then writes the subscription row and the company's limits inside
        /// one transaction, so both change or neither does. Returns true on commit; any failure
        /// rolls back and rethrows.
        /// </summary>
        public async Task<bool> AssignSubscriptionPlanToCompanyAsync(int companyId, CompanySubscription subscription)
        {
            // 1. Initial Structural Input Validation Boundaries
            if (subscription == null)
                throw new ArgumentNullException(nameof(subscription), "Invalid subscription data framework payload structure provided!");

            // Each argument, lookup and add-on check throws before any connection opens, so bad
            // input changes nothing.
            if (subscription.PlanId < 1)
                throw new ArgumentException("Invalid structural subscription Plan selection token identifier!", nameof(subscription));

            var cny = await GetByIdAsync(companyId);
            if (cny == null) 
                throw new KeyNotFoundException("The requested master target Company profile layer context could not be resolved!");

            var plan = await GetPlanByIdAsync(subscription.PlanId);
            if (plan == null) 
                throw new KeyNotFoundException("The specified tracking licensing Subscription Plan map profile was not found!");
            // Negative add-ons are rejected outright here, not clamped as plan fields are.
            if (subscription.ExtraBranches < 0 || subscription.ExtraUsers < 0 || subscription.ExtraVans < 0 || subscription.ExtraEmployees < 0)
                throw new ArgumentException("Extra branches, users, vans and employees cannot be negative.");
            // A plan without a van or employee limit has nothing to extend, so extra vans or
            // employees bought on it are stored as 0.
            if (!plan.MaxVanLimit.HasValue) subscription.ExtraVans = 0;
            if (!plan.MaxEmployeeLimit.HasValue) subscription.ExtraEmployees = 0;

            // 4. Open dedicated SQL connection using your existing DapperConnection helper
            using (var cn = DapperConnection())
            {
    
                // BeginTransaction needs an open connection, and the helper's connection may
                // arrive closed.
                if (cn.State != ConnectionState.Open)
                    cn.Open();
                // Every statement below passes this transaction. A statement run without it on the
                // same connection would fall outside the commit and rollback.
                using (var transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // The current subscription is updated in place, keeping its Id. With none,
                        // a new row is inserted.
                        if (cny.CurrentSubscription != null)
                        {
                            // Stores IsAutoRenew as 1 or 0 and Status as its integer value, and
                            // replaces the add-on counts along with the plan and dates.
                            SqlQuery = @"
                    UPDATE `TblCompanySubscriptions` 
                    SET `PlanId` = @PlanId,
                        `StartDate` = @StartDate,
                        `EndDate` = @EndDate,
                        `IsAutoRenew` = @IsAutoRenew,
                        `Status` = @Status,
                        `ExtraBranches` = @ExtraBranches,
                        `ExtraUsers` = @ExtraUsers,
                        `ExtraVans` = @ExtraVans,
                        `ExtraEmployees` = @ExtraEmployees
                    WHERE `Id` = @SubscriptionId;";

                            // The 180-second timeout applies to each of the three statements
                            // separately.
                            await Dapper.SqlMapper.ExecuteAsync(cn, SqlQuery, new
                            {
                                PlanId = subscription.PlanId,
                                StartDate = subscription.StartDate,
                                EndDate = subscription.EndDate,
                                IsAutoRenew = subscription.IsAutoRenew ? 1 : 0,
                                Status = (int)subscription.Status,
                                ExtraBranches = subscription.ExtraBranches,
                                ExtraUsers = subscription.ExtraUsers,
                                ExtraVans = subscription.ExtraVans,
                                ExtraEmployees = subscription.ExtraEmployees,
                                SubscriptionId = cny.CurrentSubscription.SubscriptionId
                            }, transaction: transaction, commandTimeout: 180);
                        }
                        else
                        {
                            // The insert carries the same columns as the update, plus CompanyId.
                            SqlQuery = @"
                    INSERT INTO `TblCompanySubscriptions`
                    (`CompanyId`, `PlanId`, `StartDate`, `EndDate`, `IsAutoRenew`, `Status`, `ExtraBranches`, `ExtraUsers`, `ExtraVans`, `ExtraEmployees`)
                    VALUES
                    (@CompanyId, @PlanId, @StartDate, @EndDate, @IsAutoRenew, @Status, @ExtraBranches, @ExtraUsers, @ExtraVans, @ExtraEmployees);";

                            // Binds the same values as the update, except that CompanyId takes the
                            // place of the subscription Id.
                            await Dapper.SqlMapper.ExecuteAsync(cn, SqlQuery, new
                            {
                                CompanyId = companyId,
                                PlanId = subscription.PlanId,
                                StartDate = subscription.StartDate,
                                EndDate = subscription.EndDate,
                                IsAutoRenew = subscription.IsAutoRenew ? 1 : 0,
                                Status = (int)subscription.Status,
                                ExtraBranches = subscription.ExtraBranches,
                                ExtraUsers = subscription.ExtraUsers,
                                ExtraVans = subscription.ExtraVans,
                                ExtraEmployees = subscription.ExtraEmployees
                            }, transaction: transaction, commandTimeout: 180);
                        }

                        // Update Parent Management Company Registry Profile settings to reflect target plan limits
                        SqlQuery = @"
                UPDATE `TblCompanies`
                SET `MaxBranchLimit` = @MaxBranchLimit,
                    `MaxUserLimit` = @MaxUserLimit
                WHERE `Id` = @Id;";

                        // The company's limits are the plan's plus the add-ons; a plan with 3
                        // branches and 2 extra branches gives MaxBranchLimit 5.
                        await Dapper.SqlMapper.ExecuteAsync(cn, SqlQuery, new
                        {
                            MaxBranchLimit = plan.MaxBranchLimit + subscription.ExtraBranches,
                            MaxUserLimit = plan.MaxUserLimit + subscription.ExtraUsers,
                            Id = companyId
                        }, transaction: transaction, commandTimeout: 180);
                        // Commits only after all the writes have succeeded.
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception)
                    {

                        // Undoes the subscription write if the company update fails, then rethrows
                        // the original exception unchanged.
                        transaction.Rollback();
                        throw;
                    }

                }
            }           

            
        }
        /// <summary>
        /// Reads the latest Status 1 subscription with its plan's limits and add-on prices. Unlike
        /// GetTenantAccessAsync, this query does not filter on EndDate, so an expired but still
        /// active row can be returned.
        /// </summary>
        public async Task<SubscriptionAddOns?> GetSubscriptionAddOnsAsync(int companyId)
        {
            // The plan and subscription columns are aliased to match SubscriptionAddOns, so
            // PlanVans and PlanEmployees come back null for a plan without those limits.
            SqlQuery = @"
SELECT s.Id AS SubscriptionId, s.PlanId, p.PlanName, p.Price AS PlanPrice, p.MaxBranchLimit AS PlanBranches, p.MaxUserLimit AS PlanUsers,
       p.ExtraBranchPrice, p.ExtraUserPrice, s.ExtraBranches, s.ExtraUsers,
       p.MaxVanLimit AS PlanVans, p.MaxEmployeeLimit AS PlanEmployees, p.ExtraVanPrice, p.ExtraEmployeePrice, s.ExtraVans, s.ExtraEmployees
FROM TblCompanySubscriptions s
INNER JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
WHERE s.CompanyId = @companyId AND s.Status = 1
ORDER BY s.EndDate DESC, s.Id DESC
LIMIT 1;";
            // Returns the helper's default when the company has no Status 1 subscription, which
            // UpdateSubscriptionAddOnsAsync treats as "assign a plan first".
            return await GetDataSingleAsync<SubscriptionAddOns>(SqlQuery, new { companyId });
        }
        /// <summary>
        /// Replaces the add-on counts on the current subscription and recomputes the company limits
        /// in one transaction. It throws on negative counts or when no subscription is found.
        /// </summary>
        public async Task<bool> UpdateSubscriptionAddOnsAsync(int companyId, SubscriptionAddOnsRequest request)
        {
            if (request.ExtraBranches < 0 || request.ExtraUsers < 0 || request.ExtraVans < 0 || request.ExtraEmployees < 0)
                throw new ArgumentException("Extra branches, users, vans and employees cannot be negative.");
            // Loads the plan's limits from the subscription being changed, so the new company
            // totals come from the plan and not from the stored company limits.
            var current = await GetSubscriptionAddOnsAsync(companyId);
            if (current == null) throw new InvalidOperationException("This company has no active subscription. Assign a plan first.");
            using var cn = DapperConnection();
            // Opens the connection before BeginTransaction, which needs an open one.
            if (cn.State != ConnectionState.Open) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Extra vans and employees are saved as 0 when the plan has no limit for them,
                // which matches AssignSubscriptionPlanToCompanyAsync.
                await cn.ExecuteAsync(@"
UPDATE TblCompanySubscriptions SET ExtraBranches = @ExtraBranches, ExtraUsers = @ExtraUsers, ExtraVans = @ExtraVans, ExtraEmployees = @ExtraEmployees
WHERE Id = @Id;", new { request.ExtraBranches, request.ExtraUsers, ExtraVans = current.PlanVans.HasValue ? request.ExtraVans : 0, ExtraEmployees = current.PlanEmployees.HasValue ? request.ExtraEmployees : 0, Id = current.SubscriptionId }, transaction);
                // A plan with 5 users and a request for 3 extra users sets MaxUserLimit to 8. The
                // van and employee totals are not stored on the company.
                await cn.ExecuteAsync("UPDATE TblCompanies SET MaxBranchLimit = @Branches, MaxUserLimit = @Users WHERE Id = @Id;", new { Branches = current.PlanBranches + request.ExtraBranches, Users = current.PlanUsers + request.ExtraUsers, Id = companyId }, transaction);
                // Both updates are committed together only after both have run.
                transaction.Commit();
                return true;
            }
            catch
            {
                // Any failure rolls back both updates and rethrows the original exception.
                transaction.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Deletes the current subscription row and leaves the company's stored branch and user
        /// limits as they are.
        /// </summary>
        public async Task<bool> RemoveCurrentSubscriptionPlanFromCompanyAsync(int companyId)
        {
            // The current subscription comes from the company lookup, so a company without one
            // throws instead of deleting nothing.
            var cny = await GetByIdAsync(companyId);
            if (cny == null) throw new Exception("Invalid company!!!");
            if (cny.CurrentSubscription == null)
                throw new Exception("No valid plan is available to remove!!!");
            SqlQuery = @"DELETE FROM TblCompanySubscriptions WHERE Id = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = cny.CurrentSubscription.SubscriptionId }) > 0;
        }

        /// <summary>
        /// Returns false when the company is missing or has no stored master hash. Otherwise it
        /// returns whether the attempt matches that BCrypt hash.
        /// </summary>
        public async Task<bool> VerifyMasterPasswordAsync(int companyId, string plainTextPasswordAttempt)
        {
            var cny = await GetByIdAsync(companyId);
            if (cny == null || string.IsNullOrEmpty(cny.MasterPassword)) return false;

            // Uses static BCrypt Verify by passing both strings separately
            return BCrypt.Net.BCrypt.Verify(plainTextPasswordAttempt, cny.MasterPassword);
        }
        /// <summary>
        /// Runs the company database optimisation and returns true once it finishes. Its exceptions
        /// propagate to the caller.
        /// </summary>
        public async Task<bool> OptimizeDb()
        {
            await OptimizeCompanyDb();
            return true;
        }
        /// <summary>
        /// Looks up the company first, so an unknown id throws before any tenant database is
        /// touched.
        /// </summary>
        public async Task<bool> OptimizeFiscalDb(int companyId)
        {
            var cny = await GetByIdAsync(companyId);
            if (cny == null) throw new Exception("Invalid Company!!!");
            await OptimizeTenantDatabase(cny);
            return true;
        }
        /// <summary>
        /// Writes one row to the tenant's `TblUserLoginLog` and returns its `Id`
        /// (so the client can later tell the tenant DB that this user logged out).
        /// Returns 0 if nothing is logged (unknown user, or any failure — logging must
        /// never block or fail the actual login response).
        /// </summary>
        private async Task<long> RecordTenantLoginAsync(TenantLoginData user, bool succeeded, string? ipAddress, string? userAgent)
        {
            // Without the tenant connection string there is no tenant database to log into, so the
            // method returns 0 at once.
            if (string.IsNullOrEmpty(user.HashedConnectionString)) return 0;
            try
            {
                using var cn = DapperConnection(user.HashedConnectionString);
                // Uses the linked tenant user Id when there is one. Otherwise a master login falls
                // back to the first tenant user flagged IsMaster, and anyone else gets 0, which
                // stops logging below.
                int userId = user.TenantAppUserId > 0
                    ? user.TenantAppUserId
                    : (user.IsMaster
                        ? await cn.ExecuteScalarAsync<int>("SELECT `Id` FROM `TblAppUser` WHERE `IsMaster` = 1 LIMIT 1;")
                        : 0);
                if (userId <= 0) return 0;

                // Both statements run on one connection, so LAST_INSERT_ID returns the Id of this
                // insert and becomes the login session id.
                return await cn.ExecuteScalarAsync<long>(@"
INSERT INTO `TblUserLoginLog` (`UserId`, `Succeeded`, `IpAddress`, `UserAgent`)
VALUES (@UserId, @Succeeded, @IpAddress, @UserAgent);
SELECT LAST_INSERT_ID();",
                    new { UserId = userId, Succeeded = succeeded, IpAddress = Truncate(ipAddress, 64), UserAgent = Truncate(userAgent, 300) });
            }
            catch
            {
                // Any failure, including a connection error, yields 0 so the login itself is not
                // affected.
                return 0;
            }
        }
        /// <summary>
        /// Shortens only non-empty values longer than the limit. A 70-character IP address keeps
        /// its first 64 characters, and null or short values pass through unchanged.
        /// </summary>
        private static string? Truncate(string? value, int length)
            => (!string.IsNullOrEmpty(value) && value.Length > length) ? value.Substring(0, length) : value;

        /// <summary>
        /// Marks one login session as logged out in the tenant database. Errors are swallowed, and
        /// a non-positive session id does nothing.
        /// </summary>
        public async Task EndTenantLoginAsync(int companyId, string secretCode, int tenantUserId, long loginSessionId)
        {
            // A login whose logging failed was given session id 0, so there is nothing to close.
            if (loginSessionId <= 0) return;
            try
            {
                // Resolves the tenant database from the company id and secret code. An empty
                // result ends the method quietly.
                var connStr = await GetTenantConnectionStringAsync(companyId, secretCode);
                if (string.IsNullOrEmpty(connStr)) return;
                using var cn = DapperConnection(connStr);
                // Matching on UserId and an open LogoutAt closes only this user's open session. A
                // repeated logout changes no row.
                await cn.ExecuteAsync(@"
UPDATE `TblUserLoginLog` SET `LogoutAt` = UTC_TIMESTAMP(), `LastSeenAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id AND `UserId` = @UserId AND `LogoutAt` IS NULL;",
                    new { Id = loginSessionId, UserId = tenantUserId });
            }
            catch { }
        }

        /// <summary>
        /// Signs a user in by email against the master user table and returns the user's company,
        /// plan and session data. Every failure comes back as a plain Exception that carries only
        /// its message.
        /// </summary>
        public async Task<TenantLoginData> AuthenticateTenantUserAsync(string email, string password, string? ipAddress = null, string? userAgent = null)
        {
            try
            {
                // Reads a Status 1 subscription through a LEFT JOIN, so a company without one
                // still returns a row, with a null expiry that the check below rejects.
                SqlQuery = @"
            SELECT 
                u.CompanyId,
                c.CompanyName,c.DbConnectionString AS HashedConnectionString,
                c.CompanyVatRegNumber AS CompanyTaxId,
                u.Email AS UserEmail,u.Id UserId,TenantAppUserId TenantAppUserId,u.IsMaster,
                c.SecretCode,
                p.PlanName AS SubscriptionPlanName,
                s.EndDate AS SubscriptionExpiryDate,
                u.Password AS UserPassword,
                COALESCE(c.IsActive, 1) AS CompanyIsActive
            FROM TblCompanyUser u
            INNER JOIN TblCompanies c ON c.Id = u.CompanyId
            LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1
            LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
            WHERE u.Email = @Email 
              AND u.IsActive = 1;";

                // Uses your QueryFirstOrDefault alternative wrapper: GetDataSingleAsync
                var user = await GetDataSingleAsync<TenantLoginData>(SqlQuery, new { Email = email, password });
            
                // Verify if user exists AND BCrypt password matches
                if (user == null || string.IsNullOrEmpty(password) || !BCrypt.Net.BCrypt.Verify(password, user.UserPassword))
                {
                    // A failed attempt is logged only when the email matched a user.
                    if (user != null)
                        await RecordTenantLoginAsync(user, false, ipAddress, userAgent);
                    throw new Exception("Invalid email or password."); // Invalid Credentials
                }

                // Enforce Entity Scope Access Restrictions
                if (!user.CompanyIsActive)
                    throw new Exception("Access Denied: " + user.CompanyName + " is not active. Please contact support."); // Company/Branch Inactive
                // Compares dates only, so a subscription whose EndDate is today in UTC still lets
                // the user in.
                if (!user.SubscriptionExpiryDate.HasValue || user.SubscriptionExpiryDate.Value.Date < DateTime.UtcNow.Date)
                    throw new Exception("Access Denied: The subscription plan for " + user.CompanyName + " has expired."); // Subscription Expired

                    // Clears the hash so it does not go back to the caller.
                    user.UserPassword = "";
                
                // Resolve the tenant's master user id
                if (user.IsMaster )
                {
                    // A master user's tenant Id is looked up in the tenant database and overrides
                    // any stored TenantAppUserId, so logging and AttachTenantLoginData use the
                    // tenant's master row.
                    SqlQuery = "SELECT Id FROM TblAppUser WHERE IsMaster=1";
                    try
                    {
                       
                        using (var cn = DapperConnection(user.HashedConnectionString??""))
                        {
                            user.TenantAppUserId = await cn.ExecuteScalarAsync<int>(SqlQuery);
                        }

                    }
                    catch (Exception ex)
                    {

                        // Wraps the tenant error with its message and keeps the original as the
                        // inner exception. The outer catch then rethrows only the message.
                        throw new Exception(ex.Message, ex);
                    }

                }
                // Stores the new TblUserLoginLog Id, or 0 when logging failed, as the session id
                // the client later sends to EndTenantLoginAsync.
                var userId = await RecordTenantLoginAsync(user, true, ipAddress, userAgent);
                user.LoginSessionId = userId;
                await AttachTenantLoginData(user);
                // The connection string is cleared only after AttachTenantLoginData, so that call
                // can still use it, and it is not returned to the client.
                user.HashedConnectionString = string.Empty;
                return user;
            }
            catch (Exception e)
            {

                // Replaces every exception with a new one that has the same message but no inner
                // exception or original stack.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Returns whether the user's role grants one right on one activity. A non-positive user,
        /// an unmapped right type or no matching row gives false.
        /// </summary>
        async Task<bool> IsTenantUserAuthorizedAsync(string tenantConnectionString, int userId, AppActivity activity, RightType rightType)
        {
            if (userId <= 0) return false;
            // Maps the requested right to its column in the tenant's role-right table;
            // ModifySameDay reads ModifyOneDayRight.
            var privilegeColumn = rightType switch
            {
                RightType.View => "ViewRight",
                RightType.Create => "CreateRight",
                RightType.ModifySameDay => "ModifyOneDayRight",
                RightType.ModifyBack => "ModifyRight",
                RightType.Cancel => "CancelRight",
                RightType.Delete => "DeleteRight",
                RightType.Print => "PrintRight",
                _ => ""
            };
            // An empty column name would produce invalid SQL, so unmapped rights stop here.
            if (privilegeColumn == "") return false;

            using (var tn = DapperConnection(tenantConnectionString))
            {
                // Only the column name is spliced into the SQL, and it comes from the fixed switch
                // above. The user and activity are bound as parameters, and only active users
                // match.
                string sql = "SELECT ri.`" + privilegeColumn + "` FROM `" + "tblappuser"  + "` u LEFT JOIN " + "tblrole" + " r ON r.Id=u.RoleId LEFT JOIN " + "tblroleright"  + " ri ON ri.RoleId=r.Id\n                           WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";

                // The scalar is the first column of the first row, read as bool, so a single
                // matching role right decides the result.
                return  await tn.ExecuteScalarAsync<bool>(sql, new { UserId = userId, Activity = (int)activity }, commandTimeout: 180);
            }
        }
        /// <summary>
        /// Upserts a master `TblCompanyUser` from its tenant-DB twin. Stores the tenant `TblAppUser` Id
        /// in `TenantAppUserId`, matching on `CompanyId` and `TenantAppUserId` for updates.
        /// </summary>
        public async Task<bool> AddOrUpdateCompanyUserFromTenantAppUser(CompanyUser companyUser, int actingUserId)
        {
            // A user already exists when a row has the same company and tenant user Id; the email
            // is not part of the match.
            SqlQuery = @"
                SELECT COUNT(*) 
                FROM TblCompanyUser
                WHERE CompanyId = @CompanyId AND TenantAppUserId = @TenantAppUserId";

            bool isExists = (await GetDataSingleAsync<int>(SqlQuery, new
            {
                CompanyId = companyUser.CompanyId,
                TenantAppUserId = companyUser.TenantAppUserId
            })) > 0;

            // A new user gets the tenant's stored password hash, so the same password works for
            // the master login.
            if (!isExists)
            {
                // Reads the hash from the tenant database through GetCurrentUserPassword before
                // the insert.
                companyUser.Password = await GetCurrentUserPassword(companyUser.TenantAppUserId, companyUser.CompanyId);
                SqlQuery = @"
                    INSERT INTO TblCompanyUser
                    (CompanyId, TenantAppUserId, UserName, Email, FirstName, LastName, Phone, Password, IsActive)
                    VALUES
                    (@CompanyId, @TenantAppUserId, @UserName, @Email, @FirstName, @LastName, @Phone, @Password, @IsActive);";

                // Only the columns named in the INSERT are written; any other property in the
                // parameter object has no placeholder and is not stored.
                return (await ExecuteAsync(SqlQuery, new
                {
                    CompanyId = companyUser.CompanyId,
                    TenantAppUserId = companyUser.TenantAppUserId,
                    UserName = companyUser.UserName,
                    Email = companyUser.Email,
                    FirstName = companyUser.FirstName,
                    LastName = companyUser.LastName,
                    Phone = companyUser.Phone,
                    Password = companyUser.Password,
                    CompanyPassword= BCrypt.Net.BCrypt.HashPassword(companyUser.UserName.Trim().ToLower()+"/"+ companyUser.CompanyId),
                    IsActive = companyUser.IsActive
                })) > 0;
            }
            else
            {
                // Keeps the matching key out of the SET list. These fields must be set before
                // UpdateAsync, which reads them.
                NonUpdatableKeys = new List<string> { "TenantAppUserId" }; 

                // The condition's parameters are bound from the same companyUser object as the SET
                // values.
                ConditionString = "WHERE CompanyId = @CompanyId AND TenantAppUserId = @TenantAppUserId";

                // Returns true when at least one column was set and at least one row matched.
                return (await UpdateAsync(companyUser, "TblCompanyUser",  ConditionString )) > 0;
            }
        }

        // Columns the generic UpdateAsync below leaves alone, and the WHERE clause it updates by.
        private List<string> NonUpdatableKeys = new List<string>();
        /// <summary>
        /// Holds the WHERE clause for the generic update.
        /// </summary>
        private string ConditionString = "";

        // The tenant user's password hash, so the master login matches the company's own.
        private async Task<string> GetCurrentUserPassword(int tenantAppUserId, int companyId)
        {
            using IDbConnection tenant = DapperConnection(await GetTenantConnectionForAdminAsync(companyId));
            // Returns the tenant user's Password column, or null when no tenant user has that Id.
            return await tenant.ExecuteScalarAsync<string>("SELECT `Password` FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = tenantAppUserId }, commandTimeout: 180);
        }

        // Sets the table's columns from the model's like-named properties that hold a value,
        // except Id and NonUpdatableKeys, on the rows the condition picks.
        private async Task<int> UpdateAsync<T>(T model, string tableName, string condition)
        {
            // Lists the real columns of the table in the current database, compared without regard
            // to case, so properties with no matching column are skipped.
            var columns = (await GetDataListAsync<string>("SELECT `COLUMN_NAME` FROM information_schema.COLUMNS WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = @TableName;", new { TableName = tableName }))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Builds one SET entry per property whose name is a column and which is not Id, not
            // listed in NonUpdatableKeys and not null. A property left null keeps its stored
            // value. For a user whose Email and Phone are set, this gives `Email` = @Email,
            // `Phone` = @Phone.
            var sets = typeof(T).GetProperties()
                .Where(p => columns.Contains(p.Name) && p.Name != "Id" && !NonUpdatableKeys.Contains(p.Name) && p.GetValue(model) != null)
                .Select(p => $"`{p.Name}` = @{p.Name}").ToList();
            // With nothing to set, no statement is sent and 0 is returned.
            if (sets.Count == 0) return 0;
            // Appends the caller's condition after the SET list and binds every @name from the
            // same model.
            return await ExecuteAsync($"UPDATE `{tableName}` SET {string.Join(", ", sets)} {condition};", model);
        }

        /// <summary>
        /// Returns true when another master user already has this email. Pass the user's own Id
        /// when editing so their own row is not counted.
        /// </summary>
        public async Task<bool> IsEmailExist(string email, int ExeceptId = 0)
        {
            SqlQuery = "SELECT COUNT(*) FROM TblCompanyUser WHERE Email=@email AND Id<>@ExeceptId";
            return (await ExecuteScalarAsync<int>(SqlQuery, new { email, ExeceptId })) > 0;
        }
    }
}
