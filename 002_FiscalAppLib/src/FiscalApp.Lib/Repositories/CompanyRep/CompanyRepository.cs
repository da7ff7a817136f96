/*
 * Manages companies in a central database and reaches into each company's own database through the
 * connection string stored for it. Adding or updating a company checks the Master email and
 * password, hashes the password with BCrypt, and writes the company row and its Master login in
 * one transaction. Reads join the region, the active subscription and the login rows. Counter PIN
 * sign-in first resolves the company and the paired device from a hashed device token, then checks
 * the user's POS right and branch access in the tenant database. Most methods set the shared
 * SqlQuery member just before running it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using BCrypt.Net;
using Microsoft.Extensions.Caching.Memory;

using Dapper;
using System.Data;
using MySqlConnector;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Common;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Infrastructure;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.CounterModels;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : CommonRep.RepoBase, ICompanyRepository
    {
        /// <summary>
        /// Inserts a tenant voucher or email template, or updates one when
        /// <paramref name="replaceId"/> names it, and returns the row's id.
        /// An insert is owned by the tenant's lowest-id Master user; an update
        /// keeps its owner. Page size and orientation only mean anything for
        /// printed templates, so an e-mail template does not store them.
        /// </summary>
        static async Task<int> WriteTenantTemplateAsync(IDbConnection cn,
            IDbTransaction transaction, TenantTemplate t, bool isEmail, int? replaceId)
        {
            // Any size other than exactly "A5" or "Letter" becomes "A4", so null, "a5" and "Legal"
            // all store "A4". Orientation is also case-sensitive, so "landscape" becomes
            // "Portrait".
            string pageSize = t.PageSize is "A5" or "Letter" ? t.PageSize : "A4";
            string orientation = t.Orientation == "Landscape" ? "Landscape" : "Portrait";

            int id;
            // A replaceId of zero or below counts as no replacement and takes the insert path, so
            // callers can pass 0 for a new template.
            if (replaceId.HasValue && replaceId.Value > 0)
            {
                id = replaceId.Value;
                // The parameter object carries the fields for both statements, and each statement
                // binds only the names it uses. Subject is ignored for vouchers, and PageSize and
                // Orientation are ignored for e-mail. IsDefault is not written here, so an update
                // that leaves the flag false keeps the row's current default status.
                await cn.ExecuteAsync(isEmail
                        ? "UPDATE `TblEmailTemplate` SET `Name` = @Name, `Subject` = @Subject, `BodyHtml` = @Html WHERE `Id` = @Id;"
                        : "UPDATE `TblVoucherTemplate` SET `Name` = @Name, `HtmlContent` = @Html, `PageSize` = @PageSize, `Orientation` = @Orientation WHERE `Id` = @Id;",
                    new
                    {
                        Id = id,
                        Name = t.Name.Trim(),
                        Subject = t.Subject?.Trim() ?? string.Empty,
                        Html = t.Html,
                        PageSize = pageSize,
                        Orientation = orientation
                    }, transaction);
            }
            else
            {
                // Every type has at least one template, so a first one is the
                // default whatever the form asked.
                if (await CountOthersAsync(cn, transaction, isEmail, t.VchTypeId, 0) == 0)
                    t.IsDefault = true;

                // The owner is the lowest Master user id. With no Master, the lowest id of any
                // user is used. With no users at all, the call throws before anything is inserted.
                // Example: Masters 4 and 9 plus a plain user 2 give owner 4.
                int ownerId = await cn.ExecuteScalarAsync<int?>(
                        "SELECT MIN(`Id`) FROM `TblAppUser` WHERE `IsMaster` = 1;", transaction: transaction)
                    ?? await cn.ExecuteScalarAsync<int?>(
                        "SELECT MIN(`Id`) FROM `TblAppUser`;", transaction: transaction)
                    ?? throw new Exception("The company has no users yet.");

                // The row is inserted with IsDefault 0, and SELECT LAST_INSERT_ID() in the same
                // batch returns its id. The default flag is applied afterwards through
                // MakeDefaultAsync, which needs that id.
                id = await cn.ExecuteScalarAsync<int>(isEmail
                    ? "INSERT INTO `TblEmailTemplate` (`VchTypeId`, `Name`, `Subject`, `BodyHtml`, `IsDefault`, `IsActive`, `UserIdAdd`)\nVALUES (@VchTypeId, @Name, @Subject, @Html, 0, 1, @UserId); SELECT LAST_INSERT_ID();"
                    : "INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)\nVALUES (@VchTypeId, @Name, 0, @Html, @PageSize, @Orientation, @UserId); SELECT LAST_INSERT_ID();",
                    new
                    {
                        t.VchTypeId,
                        Name = t.Name.Trim(),
                        Subject = t.Subject?.Trim() ?? string.Empty,
                        Html = t.Html,
                        PageSize = pageSize,
                        Orientation = orientation,
                        UserId = ownerId
                    }, transaction);
            }

            // This runs after both the insert and the update paths. An update that asks to be the
            // default goes through MakeDefaultAsync too, as does a first template whose flag was
            // forced above.
            if (t.IsDefault)
                await MakeDefaultAsync(cn, transaction, isEmail, t.VchTypeId, id);

            return id;
        }
        /// <summary>
        /// Lists the PIN users a paired counter may offer and records that the counter was seen.
        /// ResolveCounterDeviceAsync throws before any query here when the company or the device
        /// does not resolve.
        /// </summary>
        public async Task<CounterDeviceInfo> GetCounterDeviceInfoAsync(
            int companyId, string? secretCode, string deviceToken)
        {
            var (company, device) = await ResolveCounterDeviceAsync(
                companyId, secretCode, deviceToken);
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            // Only people who are allowed into the POS and who have a PIN
            // set are offered at this counter.
            var users = (await cn.QueryAsync<CounterPinUser>(
                    "SELECT u.`Id` AS UserId, u.`Name` FROM `TblAppUser` u \n" +
                    "WHERE u.`IsActive` = 1 AND u.`PosPinHash` IS NOT NULL\n" +
                    "  AND (u.`IsMaster` = 1 OR EXISTS (SELECT 1 FROM `TblRoleRight` ri WHERE ri.`RoleId` = u.`RoleId` AND ri.`Activity` = @Activity AND ri.`ViewRight` = 1))\n" +
                    "  AND (u.`IsMaster` = 1 OR u.`HasAllBranchAccess` = 1\n" +
                    "       OR EXISTS (SELECT 1 FROM `TblUserBranchAccess` a WHERE a.`UserId` = u.`Id` AND a.`BranchId` = @BranchId)) " +
                    "ORDER BY u.`Name`;",
                    new { Activity = (int)FiscalApp.Models.PermissionActivity.Pos, device.BranchId }))
                .ToList();

            // LastSeenAt is stamped with the database server's UTC clock after the list is read,
            // so a call that fails earlier leaves it unchanged.
            await cn.ExecuteAsync(
                "UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;",
                new { Id = device.DeviceId });

            // Only user ids and names are selected into the list, so no PIN hash reaches the
            // result.
            return new CounterDeviceInfo
            {
                CompanyName = company.CompanyName,
                BranchName = device.BranchName,
                Users = users
            };
        }

        /// <summary>The paired counter and its branch, or why not.</summary>
        async Task<(TenantLoginData Company, CounterDeviceRow Device)> ResolveCounterDeviceAsync(
            int companyId, string? secretCode, string deviceToken)
        {
            // Company resolution is handed to ResolveDeviceCompanyAsync with NotPairedCounter. Any
            // exception it raises ends the call before the tenant database is opened.
            var company = await ResolveDeviceCompanyAsync(
                companyId, secretCode, deviceToken, NotPairedCounter);

            using var cn = DapperConnection(company.HashedConnectionString ?? "");
            // The raw token is never compared; its hash is matched instead. Only a non-revoked
            // device of the counter kind qualifies, and the INNER JOIN also drops a device whose
            // branch row is missing.
            var device = await cn.QuerySingleOrDefaultAsync<CounterDeviceRow>(
                "\nSELECT d.`Id` AS DeviceId, d.`BranchId`, b.`Name` AS BranchName\nFROM `TblPosDevice` d\nINNER JOIN `TblBranch` b ON b.`Id` = d.`BranchId`\nWHERE d.`TokenHash` = @Hash AND d.`RevokedAt` IS NULL AND d.`DeviceKind` = @Kind;",
                new
                {
                    Hash = PosSaleRepository.HashToken(deviceToken),
                    Kind = (int)PosDeviceKind.Counter
                });
            // A missing device becomes an UnauthorizedAccessException rather than a null, so both
            // counter methods can rely on Device being set.
            return (company, device ?? throw new UnauthorizedAccessException(
                "PIN sign-in was turned off for this PC. Sign in with your email and password."));
        }

        /// <summary>
        /// Signs a user in at a counter by PIN. The POS permission is required,
        /// and a user without access to the counter's branch cannot sign in here.
        /// </summary>
        public async Task<TenantLoginData> AuthenticateCounterUserAsync(
            int companyId, string? secretCode, string deviceToken, PosPinLoginRequest request)
        {
            // The steps run in this order: resolve the company and device, load the user under the
            // POS and branch rules, check the PIN, stamp the device, record the session, then fill
            // in the rest of the login data.
            var (company, device) = await ResolveCounterDeviceAsync(
                companyId, secretCode, deviceToken);

            using var cn = DapperConnection(company.HashedConnectionString ?? "");
            // These are the counter list's filters plus the requested id. An inactive user, a user
            // without a PIN, one without the POS right and one without access to this branch all
            // get the same refusal.
            var user = await cn.QuerySingleOrDefaultAsync<PosUserRow>(
                "SELECT u.`Id`, u.`Name`, u.`Email`, u.`IsMaster`, u.`IsActive`, u.`IsPosOnly`, u.`PosPinHash` FROM `TblAppUser` u \n" +
                "WHERE u.`IsActive` = 1 AND u.`PosPinHash` IS NOT NULL\n  AND (u.`IsMaster` = 1 OR EXISTS (SELECT 1 FROM `TblRoleRight` ri WHERE ri.`RoleId` = u.`RoleId` AND ri.`Activity` = @Activity AND ri.`ViewRight` = 1))\n  AND (u.`IsMaster` = 1 OR u.`HasAllBranchAccess` = 1\n       OR EXISTS (SELECT 1 FROM `TblUserBranchAccess` a WHERE a.`UserId` = u.`Id` AND a.`BranchId` = @BranchId)) AND u.`Id` = @UserId;",
                new
                {
                    Activity = (int)PermissionActivity.Pos,
                    device.BranchId,
                    request.UserId
                }) ?? throw new UnauthorizedAccessException(
                    "You cannot sign in on this counter with a PIN. Sign in with your email and password.");

            // For a POS-only user, UserEmail is filled with the user's name instead of the email
            // column.
            var login = new TenantLoginData
            {
                CompanyId = company.CompanyId,
                CompanyName = company.CompanyName,
                CompanyTaxId = company.CompanyTaxId,
                SecretCode = company.SecretCode,
                SubscriptionPlanName = company.SubscriptionPlanName,
                SubscriptionExpiryDate = company.SubscriptionExpiryDate,
                HashedConnectionString = company.HashedConnectionString,
                TenantAppUserId = user.Id,
                UserEmail = user.IsPosOnly ? user.Name : user.Email,
                UserName = user.Name,
                IsMaster = user.IsMaster
            };

            // The PIN check runs before LastSeenAt and the session are written. If it throws, the
            // device is not stamped and no login is recorded.
            await CheckDevicePinAsync(
                cn, login, user.PosPinHash, device.DeviceId, request);
            await cn.ExecuteAsync(
                "UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;",
                new { Id = device.DeviceId });
            // The session id from RecordTenantLoginAsync is stored on the login before
            // AttachTenantLoginData runs.
            login.LoginSessionId = await RecordTenantLoginAsync(
                login, true, request.ClientIpAddress, request.ClientUserAgent);
            await AttachTenantLoginData(login);
            // The connection string is cleared only after AttachTenantLoginData, so that call
            // still sees it, while the object returned to the caller carries an empty string.
            login.HashedConnectionString = string.Empty;
            return login;
        }

        /// <summary>
        /// True when the password matches the tenant user. The password lives
        /// on the tenant's login account; for a Master it is the company login
        /// the master signed in with.
        /// </summary>
        public async Task<bool> VerifyTenantUserPasswordAsync(int companyId, int tenantAppUserId, string password)
        {
            // A non-positive id or an empty password returns false without any query.
            if (companyId <= 0 || tenantAppUserId <= 0 || string.IsNullOrEmpty(password)) return false;

            // The tenant connection string comes from the central company row; no row or an empty
            // value ends with false.
            SqlQuery = "SELECT `DbConnectionString` FROM `TblCompanies` WHERE `Id` = @Id;";
            var tenantConnectionString = await GetDataSingleAsync<string>(SqlQuery, new { Id = companyId });
            if (string.IsNullOrEmpty(tenantConnectionString)) return false;

            bool isMaster;
            // ExecuteScalarAsync<bool> gives false when no active user row matches. A missing or
            // inactive user is therefore treated as non-Master and checked against its own login
            // row below.
            using (var cn = DapperConnection(tenantConnectionString))
                isMaster = await cn.ExecuteScalarAsync<bool>(
                    "SELECT `IsMaster` FROM `TblAppUser` WHERE `Id` = @Id AND `IsActive` = 1;",
                    new { Id = tenantAppUserId });

            // A Master is checked against the company's active Master login, taking one row
            // through LIMIT 1. Any other user needs an active login row linked by TenantAppUserId;
            // for example, user 12 needs a row with this CompanyId and TenantAppUserId 12.
            SqlQuery = isMaster
                ? "SELECT `Password` FROM `TblCompanyUser` WHERE `CompanyId` = @CompanyId AND `IsMaster` = 1 AND `IsActive` = 1 LIMIT 1;"
                : "SELECT `Password` FROM `TblCompanyUser` WHERE `CompanyId` = @CompanyId AND `TenantAppUserId` = @UserId AND `IsActive` = 1;";
            var hash = await GetDataSingleAsync<string>(SqlQuery, new { CompanyId = companyId, UserId = tenantAppUserId });

            // An empty or missing hash returns false before BCrypt.Verify is reached.
            return !string.IsNullOrEmpty(hash) && BCrypt.Net.BCrypt.Verify(password, hash, false, BCrypt.Net.HashType.SHA384);
        }

        public CompanyRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Registers a company and its Master login. All checks run before a connection is opened,
        /// so a rejected request writes nothing.
        /// </summary>
        public async Task<bool> AddAsync(Company company)
        {
            // An empty connection string is replaced with a fixed default before the row is
            // written.
            if (string.IsNullOrEmpty(company.DbConnectionString))
                company.DbConnectionString = "Server=server_name;Port=3306;Database=db_name;Uid=user;Pwd=pass;AllowUserVariables=True;";
            if (string.IsNullOrEmpty(company.Email))
            {
                throw new Exception("Enter a valid email adress for master user!!!");
            }

            var is_valid_email = EmailValidator.IsValidEmail(company.Email);
            if (!is_valid_email)
            {
                throw new Exception("Enter a valid email adress for master user!!!");
            }
            // The format check runs on the raw value, but the trimmed address is what is checked
            // for duplicates and stored.
            company.Email = company.Email.Trim();
            var is_exist = await IsEmailExist(company.Email, 0);
            if (is_exist)
            {
                throw new Exception("Email already registered, Try another email!!!");
            }
            // The length rule counts the characters of the plain password: "1234567" is refused
            // and "12345678" passes. The hash then replaces the plain text on the passed-in
            // object, so the caller's Company holds the hash afterwards.
            if (string.IsNullOrEmpty(company.MasterPassword) || company.MasterPassword.Length < 8)
                throw new Exception("Enter a master password of at least 8 characters.");
            company.MasterPassword = BCrypt.Net.BCrypt.HashPassword(company.MasterPassword);

            using (var cn = DapperConnection())
            {
                // BeginTransaction needs an open connection, so the connection is opened here if
                // it is not open yet.
                if (cn.State != System.Data.ConnectionState.Open)
                {
                    cn.Open();
                }
                using (var transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // The company row also stores MasterPassword, which holds the BCrypt hash
                        // by now. LAST_INSERT_ID in the same batch returns the new company id.
                        SqlQuery = @"INSERT INTO TblCompanies 
                                 (CompanyName, Address, PhoneNo, Email, MasterPassword, WebSite, FirstMonth
                                , CountryId, CountryName, CountryCode, CityId, CityCode, LogoImage
                                , CompanyRegName, CompanyRegRegionalName, CompanyRegNumber, CompanyVatRegNumber
                                , BuildingNo, StreetName, District
                                , PostalCode, AdditionalNo, DbConnectionString, RegionId, BusinessType)
                                 VALUES
                                 (@CompanyName, @Address, @PhoneNo, @Email, @MasterPassword, @WebSite, @FirstMonth
                                , @CountryId, @CountryName, @CountryCode, @CityId, @CityCode, @LogoImage
                                , @CompanyRegName, @CompanyRegRegionalName, @CompanyRegNumber, @CompanyVatRegNumber
                                , @BuildingNo, @StreetName, @District
                                , @PostalCode, @AdditionalNo, @DbConnectionString, @RegionId, @BusinessType);
                                SELECT LAST_INSERT_ID();";
                        var company_id = await cn.ExecuteScalarAsync<int>(SqlQuery, company, transaction);
                        company.Id = company_id;
                        // The Master login reuses the trimmed email and the same hash inside the
                        // same transaction. If this insert fails, the company row is rolled back
                        // with it.
                        SqlQuery = @"INSERT INTO TblCompanyUser 
                                 (CompanyId,Email,Password,IsMaster,IsActive) 
                                 VALUES 
                                 (@CompanyId,@Email,@Password,@IsMaster,@IsActive) ;";
                        await cn.ExecuteAsync(SqlQuery, new
                        {
                            CompanyId = company_id,
                            Email = company.Email,
                            Password = company.MasterPassword,
                            IsMaster = 1,
                            IsActive = 1
                        }, transaction);
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes both inserts, and the error is raised again carrying the
                        // original message.
                        transaction.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Updates a company and keeps its Master login's email and password in step with it.
        /// </summary>
        public async Task<bool> UpdateAsync(Company company)
        {
            if (company == null)
            {
                throw new Exception("Invalid data!!!");
            }

            if (string.IsNullOrEmpty(company.DbConnectionString))
                company.DbConnectionString = "Server=server_name;Port=3306;Database=db_name;Uid=user;Pwd=pass;AllowUserVariables=True;";
            if (string.IsNullOrEmpty(company.Email))
            {
                throw new Exception("Enter a valid email adress for master user!!!");
            }

            var is_valid_email = EmailValidator.IsValidEmail(company.Email);
            if (!is_valid_email)
            {
                throw new Exception("Enter a valid email adress for master user!!!");
            }
            // The stored row supplies the current email and password hash used below.
            SqlQuery = "SELECT * FROM TblCompanies WHERE Id=@Id";
            var existing_company_data = await base.GetDataSingleAsync<Company>(SqlQuery, new { company.Id });
            if (existing_company_data == null)
            {
                throw new Exception("Invalid company data!!!");
            }
            // The login row is found by the old email, not the new one, so that its id can be left
            // out of the duplicate check.
            SqlQuery = "SELECT * FROM TblCompanyUser WHERE CompanyId=@companyId AND Email=@email";
            var existing_comp_user_data = await base.GetDataSingleAsync<CompanyUser>(SqlQuery, new
            {
                companyId = company.Id,
                email = existing_company_data.Email
            });
            var comp_user_id = existing_comp_user_data == null ? 0 : existing_comp_user_data.Id;
            SqlQuery = "SELECT COUNT(*) FROM TblCompanyUser WHERE Email=@email AND Id<>@id";
            var is_exist = await base.ExecuteScalarAsync<int>(SqlQuery, new
            {
                email = company.Email,
                id = comp_user_id
            });
            if (is_exist > 0)
            {
                throw new Exception("Email already registered, Try another email!!!");
            }
            // An empty password keeps the stored hash as it is, without hashing it again. A
            // company with no stored hash must be given a password.
            if (string.IsNullOrEmpty(company.MasterPassword))
            {
                company.MasterPassword = existing_company_data.MasterPassword;
                if (string.IsNullOrEmpty(company.MasterPassword))
                    throw new Exception("Enter a master password of at least 8 characters.");
            }
            else
            {
                // A new password gets the same 8-character minimum as AddAsync and is hashed
                // before storage.
                if (company.MasterPassword.Length < 8)
                    throw new Exception("Enter a master password of at least 8 characters.");
                company.MasterPassword = BCrypt.Net.BCrypt.HashPassword(company.MasterPassword);
            }

            using (var cn = DapperConnection())
            {
                if (cn.State != System.Data.ConnectionState.Open)
                {
                    cn.Open();
                }
                using (var transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // Every listed column, including IsActive and DbConnectionString, is
                        // overwritten with whatever the passed object holds.
                        SqlQuery = @"UPDATE TblCompanies SET CompanyName=@CompanyName, Address=@Address, PhoneNo=@PhoneNo, Email=@Email,MasterPassword=@MasterPassword, WebSite=@WebSite, FirstMonth=@FirstMonth, CountryId=@CountryId, CountryName=@CountryName, CountryCode=@CountryCode, CityId=@CityId, CityCode=@CityCode, LogoImage=@LogoImage, CompanyRegName=@CompanyRegName, CompanyRegRegionalName=@CompanyRegRegionalName, CompanyRegNumber=@CompanyRegNumber, CompanyVatRegNumber=@CompanyVatRegNumber, BuildingNo=@BuildingNo, StreetName=@StreetName, District=@District, PostalCode=@PostalCode, AdditionalNo=@AdditionalNo, DbConnectionString=@DbConnectionString, IsActive=@IsActive, RegionId=@RegionId, BusinessType=@BusinessType  WHERE Id = @Id";
                        await cn.ExecuteAsync(SqlQuery, company, transaction);
                        SqlQuery = "SELECT * FROM TblCompanyUser WHERE CompanyId=@CompanyId AND IsMaster=1";
                        // The scalar is the first column of the first Master login row. With no
                        // such row Dapper yields 0, which selects the insert branch.
                        var has_mast_user = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                        {
                            CompanyId = company.Id
                        }, transaction);
                        if (has_mast_user == 0)
                        {
                            SqlQuery = @"INSERT INTO TblCompanyUser 
                                 (CompanyId,Email,Password,IsMaster,IsActive) 
                                 VALUES 
                                 (@CompanyId,@Email,@Password,@IsMaster,@IsActive) ;";
                            await cn.ExecuteAsync(SqlQuery, new
                            {
                                CompanyId = company.Id,
                                Email = company.Email,
                                Password = company.MasterPassword,
                                IsMaster = 1,
                                IsActive = 1
                            }, transaction);
                        }
                        else
                        {
                            // This sets the new email and password hash on every Master login row
                            // of the company.
                            SqlQuery = @"UPDATE TblCompanyUser SET Email=@Email,Password=@Password 
                                            WHERE CompanyId=@CompanyId AND IsMaster=1";
                            await cn.ExecuteAsync(SqlQuery, new
                            {
                                Email = company.Email,
                                Password = company.MasterPassword,
                                CompanyId = company.Id
                            }, transaction);
                        }


                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw new Exception(ex.Message);
                    }
                }
            }
        }

        public async Task<bool> DeleteAsync(int id)
        {
            // users, subscriptions and links go with the company (ON DELETE CASCADE); refresh tokens have no FK
            SqlQuery = "DELETE FROM TblRefreshToken WHERE CompanyId=@id; DELETE FROM TblCompanies WHERE Id=@id;";
            // The result is true when the batch reports affected rows. An unknown id with no
            // refresh tokens gives false.
            return await base.ExecuteAsync(SqlQuery, new { id }) > 0;
        }

        /// <summary>
        /// A null list means no region filter. An empty list means no regions are allowed, so an
        /// empty result is returned without a query.
        /// </summary>
        public async Task<IEnumerable<Company>> GetAllAsync(List<int>? regionIds = null)
        {
            if (regionIds != null && regionIds.Count == 0)
                return new List<Company>();

            // Dapper expands the list for IN @RegionIds into one parameter per id. Only
            // subscriptions with Status 1 are joined.
            SqlQuery = @"
                    SELECT c.*, r.Name AS RegionName,
                        s.Id AS SubscriptionId,
                        p.PlanName,
                        s.EndDate AS ExpiryDate,
                        s.Status
                    FROM TblCompanies c
                    LEFT JOIN TblAdminRegion r ON r.Id = c.RegionId
                    LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1
                    LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
                    " + (regionIds == null ? "" : "WHERE c.RegionId IN @RegionIds") + @"
                    ORDER BY c.CompanyName;";

            using (var connection = DapperConnection())
            {
                // splitOn marks where the ActiveSubscriptionDetail columns start. When no active
                // subscription joins, SubscriptionId is null, Dapper passes a null subscription,
                // and CurrentSubscription stays null.
                var companies = await connection.QueryAsync<Company, ActiveSubscriptionDetail, Company>(
                     SqlQuery,
                     (company, subscription) =>
                     {
                         company.CurrentSubscription = subscription;
                         return company;
                     },
                     new { RegionIds = regionIds },
                     splitOn: "SubscriptionId"
                 );
                return companies.ToList();
            }

        }
        /// <summary>
        /// Reads one company with its active subscription but without the region name or logins.
        /// The first row is returned when several match.
        /// </summary>
        public async Task<Company?> GetByIdAsyncOld(int companyId)
        {
            SqlQuery = @" 
    SELECT c.*, 
           s.Id AS SubscriptionId, 
           p.PlanName, 
           s.EndDate AS ExpiryDate, 
           s.Status 
    FROM TblCompanies c 
    LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1 
    LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId 
    WHERE c.Id = @Id;";

            using (var connection = DapperConnection())
            {
                var company = await connection.QueryAsync<Company, ActiveSubscriptionDetail, Company>(
                    SqlQuery,
                    (company, subscription) =>
                    {
                        company.CurrentSubscription = subscription;
                        return company;
                    },
                    new { Id = companyId },
                    splitOn: "SubscriptionId"
                );
                return company.FirstOrDefault();
            }
        }
        /// <summary>
        /// Loads a company with its region name, its active subscription and all its login rows in
        /// one query.
        /// </summary>
        public async Task<Company?> GetByIdAsync(int companyId)
        {
            try
            {
                // The company columns repeat on each login row, so the query returns one row per
                // login. When there are no logins it returns one row with null login columns.
                SqlQuery = @"
        SELECT
            c.*, r.Name AS RegionName,
            s.Id AS SubscriptionId, p.PlanName, s.EndDate AS ExpiryDate, s.Status,
            u.Id AS CompanyUserId, u.Id, u.Password, u.Email, u.IsMaster, u.IsActive
        FROM TblCompanies c
        LEFT JOIN TblAdminRegion r ON r.Id = c.RegionId
        LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1
        LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
        LEFT JOIN TblCompanyUser u ON u.CompanyId = c.Id
        WHERE c.Id = @Id;";

                // The dictionary folds the repeated rows into a single Company. Only one id is
                // queried, so it holds at most one entry.
                var companyDictionary = new Dictionary<int, Company>();
                using (var connection = DapperConnection())
                {
                    await connection.QueryAsync<Company, ActiveSubscriptionDetail, CompanyUser, Company>(
                        SqlQuery,
                        (company, subscription, user) =>
                        {
                            // The first row sets CurrentSubscription; later rows only add logins.
                            if (!companyDictionary.TryGetValue(company.Id, out var existingCompany))
                            {
                                existingCompany = company;
                                existingCompany.CurrentSubscription = subscription;
                                existingCompany.Users = new List<CompanyUser>();
                                companyDictionary.Add(existingCompany.Id, existingCompany);
                            }
                            // A company without logins gets a null user and ends with an empty
                            // Users list. A login whose id is already in the list is skipped.
                            if (user != null && existingCompany.Users != null &&
                                !existingCompany.Users.Any(u => u.Id == user.Id))
                            {
                                existingCompany.Users.Add(user);
                            }
                            return existingCompany;
                        },
                        new { Id = companyId },
                        splitOn: "SubscriptionId,CompanyUserId"
                    );

                    // The result is null when no company has the id, because the mapping never
                    // runs.
                    return companyDictionary.Values.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // The rethrown exception keeps the original one as its inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
        public Task<string> GetSecretCodeByCompanyIdAsync(int CompanyId)
        {
            SqlQuery = "SELECT SecretCode FROM TblCompanies c WHERE c.Id = @CompanyId;";
            return ExecuteScalarAsync<string>(SqlQuery, new
            {
                CompanyId = CompanyId
            });
        }

        /// <summary>
        /// Returns a tenant connection string only when all of these hold: the id and secret code
        /// both match, the company is active (a null IsActive counts as active), and at least one
        /// Status 1 subscription ends on or after today's UTC date. Example: an EndDate of today
        /// still qualifies, while yesterday's gives no row.
        /// </summary>
        public async Task<string> GetTenantConnectionStringAsync(int id, string secret_code)
        {
            SqlQuery = @"SELECT c.DbConnectionString
                        FROM TblCompanies c
                        WHERE c.Id=@id AND c.SecretCode=@secret_code AND COALESCE(c.IsActive, 1) = 1
                          AND EXISTS (SELECT 1 FROM TblCompanySubscriptions s
                                      WHERE s.CompanyId = c.Id AND s.Status = 1 AND s.EndDate >= UTC_DATE())";
            return await GetDataSingleAsync<string>(SqlQuery, new { id = id, secret_code = secret_code });
        }
    }
}
