/*
 * Holds the admin-side operations for company users, e-invoicing partner contracts, per-company
 * e-invoice links, submission records and usage reports, plus helpers for mobile login. User data
 * is read from the master directory and, where a company database can be reached, merged with
 * names, roles and hashed passwords stored there. E-invoicing data lives in the master database,
 * and encrypted secrets are kept out of every method that feeds a list or UI row. Each method
 * writes its SQL into the inherited SqlQuery member just before running it, so a query must be run
 * before the next method call reuses that member.
 */
using System.Data;
using BCrypt.Net;
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        // ===== User management =====

        public async Task<CompanyUserListResult> GetCompanyUsersAsync(int companyId)
        {
            // The result starts with an empty warning and is returned as-is if no directory rows
            // exist.
            var result = new CompanyUserListResult();

            // IsMaster DESC puts the master account first, then the other members by email.
            SqlQuery = @"SELECT `Id`, `CompanyId`, `Email`, `IsMaster`, `IsActive`, `TenantAppUserId`, `CreatedAt`
                         FROM `TblCompanyUser` WHERE `CompanyId` = @CompanyId
                         ORDER BY `IsMaster` DESC, `Email`;";
            result.Users = (await GetDataListAsync<CompanyUserInfo>(SqlQuery, new { CompanyId = companyId })).ToList();

            // An empty company returns early, so no tenant connection is looked up for it.
            if (!result.Users.Any()) return result;

            // Names/roles are read live from the company's own database so they're always current.
            // Best-effort: if the tenant can't be reached the user list is still returned, just without names.
            try
            {
                // A missing or unconfigured connection throws here and is turned into
                // TenantWarning by the catch below.
                string tenantConn = await GetTenantConnectionForAdminAsync(companyId);
                using IDbConnection cn = DapperConnection(tenantConn);

                SqlQuery = @"SELECT u.`Id`, u.`Name`, u.`IsMaster`, u.`IsActive`, r.`RoleName`
                             FROM `TblAppUser` u LEFT JOIN `TblRole` r ON r.`Id` = u.`RoleId`;";
                // All tenant users are loaded once and matched in memory, so there is one tenant
                // query however many directory rows there are.
                var tenantUsers = (await cn.QueryAsync<TenantUserRow>(SqlQuery, commandTimeout: 180)).ToList();

                foreach (var user in result.Users)
                {
                    // A master directory row matches the first tenant row flagged IsMaster
                    // whatever its id; other rows match on TenantAppUserId, e.g. TenantAppUserId 7
                    // picks tenant user 7.
                    var t = tenantUsers.FirstOrDefault(x => user.IsMaster ? x.IsMaster : x.Id == user.TenantAppUserId);
                    // Without a match, Name, RoleName and TenantIsActive keep their default
                    // values.
                    if (t == null) continue;
                    user.Name = t.Name;
                    user.RoleName = t.RoleName;
                    user.TenantIsActive = t.IsActive;
                }
            }
            catch (Exception ex)
            {
                // The directory rows already loaded are still returned, just without tenant data.
                result.TenantWarning = "Names and roles could not be read from the company database: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Resets a user's password in BOTH places: the company's database (what the user's login
        /// validates against) and the master directory.
        /// </summary>
        public async Task<string> ResetCompanyUserPasswordAsync(int companyId, int companyUserId, string newPassword)
        {
            // Checked before any database access; null, empty or under 8 characters fails, so
            // "abc1234" fails while "abc12345" passes.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
                throw new InvalidOperationException("Password must be at least 8 characters.");

            // Filtering on both Id and CompanyId means a user id from another company is reported
            // as not found.
            SqlQuery = "SELECT `Id`, `CompanyId`, `Email`, `IsMaster`, `IsActive`, `TenantAppUserId` FROM `TblCompanyUser` WHERE `Id` = @Id AND `CompanyId` = @CompanyId;";
            var user = await GetDataSingleAsync<CompanyUserInfo>(SqlQuery, new { Id = companyUserId, CompanyId = companyId })
                       ?? throw new InvalidOperationException("User not found in this company.");

            // One hash is computed and written to every store, so the tenant and master copies
            // hold the same salted value.
            string hash = BCrypt.Net.BCrypt.HashPassword(newPassword);

            // 1) The company's own database. A master row is matched by the flag.
            string tenantConn = await GetTenantConnectionForAdminAsync(companyId);
            // The tenant update runs and finishes on its own connection before the master
            // transaction begins, so a rollback further down does not undo it.
            using (IDbConnection tenant = DapperConnection(tenantConn))
            {
                // The master branch updates every tenant row with IsMaster = 1; TenantAppUserId is
                // passed in both cases but used only by the member branch.
                SqlQuery = user.IsMaster
                    ? "UPDATE `TblAppUser` SET `Password` = @Hash WHERE `IsMaster` = 1;"
                    : "UPDATE `TblAppUser` SET `Password` = @Hash WHERE `Id` = @TenantAppUserId;";
                await tenant.ExecuteAsync(SqlQuery, new { Hash = hash, user.TenantAppUserId }, commandTimeout: 180);
            }

            // 2) The master directory.
            using IDbConnection cn = DapperConnection();
            // BeginTransaction needs an open connection, so it is opened here if DapperConnection
            // did not already do so.
            if (cn.State != ConnectionState.Open) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                await cn.ExecuteAsync(
                    "UPDATE `TblCompanyUser` SET `Password` = @Hash WHERE `Id` = @Id;",
                    new { Hash = hash, user.Id }, transaction);
                // For the master account the company's MasterPassword is set in the same
                // transaction, so both master-side updates commit together or not at all.
                if (user.IsMaster)
                    await cn.ExecuteAsync(
                        "UPDATE `TblCompanies` SET `MasterPassword` = @Hash WHERE `Id` = @CompanyId;",
                        new { Hash = hash, CompanyId = companyId }, transaction);
                transaction.Commit();
            }
            catch
            {
                // Rolling back and rethrowing leaves the master rows unchanged and lets the caller
                // see the original exception.
                transaction.Rollback();
                throw;
            }

            // The email is returned so the caller can report whose password was reset.
            return user.Email;
        }

        /// <summary>Raw connection string for admin tenant work (never returned to clients).</summary>
        private async Task<string> GetTenantConnectionForAdminAsync(int companyId)
        {
            // The stored connection string is read from the master company record.
            SqlQuery = "SELECT `DbConnectionString` FROM `TblCompanies` WHERE `Id` = @Id;";
            string conn = await ExecuteScalarAsync<string>(SqlQuery, new { Id = companyId });
            // Blank values and any string containing the literal text "server_name" are treated as
            // not configured and refused.
            if (string.IsNullOrWhiteSpace(conn) || conn.Contains("server_name"))
                throw new InvalidOperationException("The company's database connection is not configured.");
            return conn;
        }

        /// <summary>
        /// HasSecret is a comparison computed in SQL, and CompanyCount counts the company links
        /// that point at each contract.
        /// </summary>
        public async Task<List<EInvoicePartnerAsp>> GetPartnerAspsAsync()
        {
            // Never pull the encrypted secret into the UI — HasSecret flags it instead.
            SqlQuery = @"
SELECT p.`Id`, p.`AspCode`, p.`Name`, p.`Environment`, p.`BaseUrl`, p.`SubmitPath`, p.`ClientId`, p.`PlanRef`, p.`IsActive`, p.`Note`,
       p.`ClientSecretEncrypted` <> '' AS HasSecret,
       (SELECT COUNT(*) FROM `TblCompanyEInvoiceLink` l WHERE l.`PartnerAspId` = p.`Id`) AS CompanyCount
FROM `TblEInvoicePartnerAsp` p
ORDER BY p.`Name`, p.`Environment`;";
            return (await GetDataListAsync<EInvoicePartnerAsp>(SqlQuery, null)).ToList();
        }

        public async Task<int> SavePartnerAspAsync(EInvoicePartnerAsp asp, string clientSecretEncrypted)
        {
            asp.Name = asp.Name?.Trim() ?? "";
            asp.BaseUrl = asp.BaseUrl?.Trim().TrimEnd('/') ?? "";
            asp.ClientId = asp.ClientId?.Trim() ?? "";
            // Blank optional fields are stored as null rather than as empty strings.
            asp.SubmitPath = string.IsNullOrWhiteSpace(asp.SubmitPath) ? null : asp.SubmitPath.Trim();
            asp.PlanRef = string.IsNullOrWhiteSpace(asp.PlanRef) ? null : asp.PlanRef.Trim();

            // AspCode must equal the first item of one of the tuples in UaeAspCodes.Partners.
            if (!UaeAspCodes.Partners.Any(p => p.Item1 == asp.AspCode))
                throw new InvalidOperationException("Choose the ASP.");
            if (asp.Name.Length == 0) throw new InvalidOperationException("Enter a name.");
            // Only Environment values 1 and 2 are accepted.
            if (asp.Environment is not (1 or 2)) throw new InvalidOperationException("Choose sandbox or production.");
            // BaseUrl must parse as an absolute URI with the https scheme, so an http address is
            // rejected.
            if (!Uri.TryCreate(asp.BaseUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Enter the ASP's https address.");
            if (asp.ClientId.Length == 0) throw new InvalidOperationException("Enter the API client id.");
            // A new contract needs a secret; editing one leaves it untouched unless a new one is provided.
            if (asp.Id == 0 && string.IsNullOrEmpty(clientSecretEncrypted))
                throw new InvalidOperationException("Enter the API client secret.");

            // One contract is allowed per AspCode and Environment; the Id <> @Id test keeps the
            // contract being edited from clashing with itself, and a new one has Id 0.
            int clash = await ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblEInvoicePartnerAsp` WHERE `AspCode` = @AspCode AND `Environment` = @Environment AND `Id` <> @Id;", asp);
            if (clash > 0)
                throw new InvalidOperationException("This ASP already has a contract for that environment.");

            // Id 0 marks a new contract; any other value updates that row.
            if (asp.Id == 0)
            {
                SqlQuery = @"
INSERT INTO `TblEInvoicePartnerAsp` (`AspCode`, `Name`, `Environment`, `BaseUrl`, `SubmitPath`, `ClientId`, `ClientSecretEncrypted`, `PlanRef`, `IsActive`, `Note`)
VALUES (@AspCode, @Name, @Environment, @BaseUrl, @SubmitPath, @ClientId, @Secret, @PlanRef, @IsActive, @Note);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID in the same batch returns the new row's id as the method's
                // result.
                return await ExecuteScalarAsync<int>(SqlQuery, new
                {
                    asp.AspCode, asp.Name, asp.Environment, asp.BaseUrl, asp.SubmitPath, asp.ClientId,
                    Secret = clientSecretEncrypted, asp.PlanRef, asp.IsActive, asp.Note
                });
            }

            // IFNULL keeps the stored secret when null is passed, so an edit without a new secret
            // leaves it as it was.
            SqlQuery = @"
UPDATE `TblEInvoicePartnerAsp`
SET `AspCode` = @AspCode, `Name` = @Name, `Environment` = @Environment, `BaseUrl` = @BaseUrl, `SubmitPath` = @SubmitPath,
    `ClientId` = @ClientId, `ClientSecretEncrypted` = IFNULL(@Secret, `ClientSecretEncrypted`), `PlanRef` = @PlanRef,
    `IsActive` = @IsActive, `Note` = @Note
WHERE `Id` = @Id;";
            await ExecuteAsync(SqlQuery, new
            {
                asp.Id, asp.AspCode, asp.Name, asp.Environment, asp.BaseUrl, asp.SubmitPath, asp.ClientId,
                Secret = clientSecretEncrypted, asp.PlanRef, asp.IsActive, asp.Note
            });
            // The incoming id is returned whether or not the UPDATE matched a row.
            return asp.Id;
        }

        /// <summary>
        /// The contract and its secret are read in two queries, so the mapped object never carries
        /// the secret; HasSecret is set to 1 as a literal.
        /// </summary>
        public async Task<(EInvoicePartnerAsp Asp, string EncryptedSecret)> GetPartnerAspWithSecretAsync(int id)
        {
            // Service-side only: the encrypted secret is for the caller to decrypt, never to send to the admin UI.
            var asp = await GetDataSingleAsync<EInvoicePartnerAsp>(@"
SELECT `Id`, `AspCode`, `Name`, `Environment`, `BaseUrl`, `SubmitPath`, `ClientId`, `PlanRef`, `IsActive`, `Note`, 1 AS HasSecret
FROM `TblEInvoicePartnerAsp` WHERE `Id` = @Id;", new { Id = id });
            // An unknown id gives a tuple of two nulls instead of an exception.
            if (asp == null) return (null, null);
            string secret = await ExecuteScalarAsync<string>("SELECT `ClientSecretEncrypted` FROM `TblEInvoicePartnerAsp` WHERE `Id` = @Id;", new { Id = id });
            return (asp, secret);
        }

        /// <summary>
        /// HasApiUser is true only for a non-null, non-empty link secret; both counts include only
        /// submissions with an AspUuid, and the monthly one starts at the first day of the current
        /// UTC month.
        /// </summary>
        public async Task<CompanyEInvoiceLink> GetCompanyEInvoiceLinkAsync(int companyId)
        {
            SqlQuery = @"
SELECT l.`CompanyId`, l.`PartnerAspId`, p.`Name` AS PartnerAspName, p.`AspCode`, p.`Environment`, l.`Trn`, l.`AspVatId`,
       l.`AspUserEmail`, l.`ClientId`, IFNULL(l.`ClientSecretEncrypted`, '') <> '' AS HasApiUser, l.`Status`, l.`ActivatedAt`, l.`LastMessage`,
       (SELECT COUNT(*) FROM `TblEInvoiceSubmission` s WHERE s.`CompanyId` = l.`CompanyId` AND s.`AspUuid` IS NOT NULL
          AND s.`FirstSubmittedAt` >= DATE_FORMAT(UTC_TIMESTAMP(), '%Y-%m-01')) AS DocumentsThisMonth,
       (SELECT COUNT(*) FROM `TblEInvoiceSubmission` s WHERE s.`CompanyId` = l.`CompanyId` AND s.`AspUuid` IS NOT NULL) AS DocumentsTotal
FROM `TblCompanyEInvoiceLink` l
INNER JOIN `TblEInvoicePartnerAsp` p ON p.`Id` = l.`PartnerAspId`
WHERE l.`CompanyId` = @CompanyId;";
            // Returns null when the company has no link row.
            return await GetDataSingleAsync<CompanyEInvoiceLink>(SqlQuery, new { CompanyId = companyId });
        }

        public async Task SaveCompanyEInvoiceLinkAsync(int companyId, int partnerAspId, string trn, string aspUserEmail, string aspVatId,
            string clientId, string clientSecretEncrypted, EInvoiceLinkStatus status, string message, int? adminUserId)
        {
            // Upsert: when the row already exists, a change of PartnerAspId or Trn replaces
            // ClientId, secret and AspVatId even with nulls, while otherwise a null keeps the
            // stored value. ActivatedAt is stamped when the status moves to 2 or is still empty,
            // kept while it stays 2 and cleared for any other status; ActivatedBy changes only on
            // the move to 2. MySQL applies these assignments left to right using already updated
            // values, so Status, PartnerAspId and Trn are set last for the earlier tests to see
            // the old values.
            SqlQuery = @"
INSERT INTO `TblCompanyEInvoiceLink` (`CompanyId`, `PartnerAspId`, `Trn`, `AspVatId`, `AspUserEmail`, `ClientId`, `ClientSecretEncrypted`,
                                      `Status`, `ActivatedAt`, `ActivatedBy`, `LastMessage`)
VALUES (@CompanyId, @PartnerAspId, @Trn, @AspVatId, @AspUserEmail, @ClientId, @Secret,
        @Status, IF(@Status = 2, UTC_TIMESTAMP(), NULL), IF(@Status = 2, @AdminUserId, NULL), @Message)
ON DUPLICATE KEY UPDATE
    `ClientId` = IF(`PartnerAspId` <> @PartnerAspId OR `Trn` <> @Trn, @ClientId, IFNULL(@ClientId, `ClientId`)),
    `ClientSecretEncrypted` = IF(`PartnerAspId` <> @PartnerAspId OR `Trn` <> @Trn, @Secret, IFNULL(@Secret, `ClientSecretEncrypted`)),
    `AspVatId` = IF(`PartnerAspId` <> @PartnerAspId OR `Trn` <> @Trn, @AspVatId, IFNULL(@AspVatId, `AspVatId`)),
    `ActivatedAt` = IF(@Status = 2 AND (`Status` <> 2 OR `ActivatedAt` IS NULL), UTC_TIMESTAMP(), IF(@Status = 2, `ActivatedAt`, NULL)),
    `ActivatedBy` = IF(@Status = 2 AND `Status` <> 2, @AdminUserId, `ActivatedBy`),
    `Status` = @Status,
    `AspUserEmail` = @AspUserEmail,
    `LastMessage` = @Message,
    `PartnerAspId` = @PartnerAspId,
    `Trn` = @Trn;";
            // The message is cut to its first 1000 characters; null stays null.
            await ExecuteAsync(SqlQuery, new
            {
                CompanyId = companyId, PartnerAspId = partnerAspId, Trn = trn, AspVatId = aspVatId,
                AspUserEmail = aspUserEmail, ClientId = clientId, Secret = clientSecretEncrypted,
                Status = (int)status, Message = message?.Length > 1000 ? message[..1000] : message, AdminUserId = adminUserId
            });
        }

        public async Task SetCompanyEInvoiceLinkStatusAsync(int companyId, EInvoiceLinkStatus status, string message)
        {
            // A null message keeps LastMessage; status 2 sets ActivatedAt only if it is empty. A
            // company without a link row is not changed.
            await ExecuteAsync(@"
UPDATE `TblCompanyEInvoiceLink` SET `Status` = @Status, `LastMessage` = IFNULL(@Message, `LastMessage`),
    `ActivatedAt` = IF(@Status = 2, IFNULL(`ActivatedAt`, UTC_TIMESTAMP()), `ActivatedAt`)
WHERE `CompanyId` = @CompanyId;",
                new { CompanyId = companyId, Status = (int)status, Message = message });
        }

        public async Task DeleteCompanyEInvoiceLinkAsync(int companyId)
        {
            // Deleting a link that does not exist raises no error.
            await ExecuteAsync("DELETE FROM `TblCompanyEInvoiceLink` WHERE `CompanyId` = @CompanyId;", new { CompanyId = companyId });
        }

        public async Task RecordEInvoiceSubmissionAsync(int companyId, int partnerAspId, string refType, int refTrId,
            string documentNo, string aspUuid, string aspStatus, string rawResponse)
        {
            // Upsert on the table's unique key: PartnerAspId is always overwritten, while null
            // arguments keep the stored document number, UUID, status and response.
            // FirstSubmittedAt is not written here.
            SqlQuery = @"
INSERT INTO `TblEInvoiceSubmission` (`CompanyId`, `PartnerAspId`, `RefType`, `RefTrId`, `DocumentNo`, `AspUuid`, `AspStatus`, `RawResponse`)
VALUES (@CompanyId, @PartnerAspId, @RefType, @RefTrId, @DocumentNo, @AspUuid, @AspStatus, @RawResponse)
ON DUPLICATE KEY UPDATE
    `PartnerAspId` = @PartnerAspId, `DocumentNo` = IFNULL(@DocumentNo, `DocumentNo`), `AspUuid` = IFNULL(@AspUuid, `AspUuid`),
    `AspStatus` = IFNULL(@AspStatus, `AspStatus`), `RawResponse` = IFNULL(@RawResponse, `RawResponse`);";
            await ExecuteAsync(SqlQuery, new
            {
                CompanyId = companyId, PartnerAspId = partnerAspId, RefType = refType, RefTrId = refTrId,
                DocumentNo = documentNo, AspUuid = aspUuid, AspStatus = aspStatus, RawResponse = rawResponse
            });
        }

        public async Task<List<EInvoiceSubmissionRow>> GetEInvoiceSubmissionsAsync(int companyId, int take)
        {
            // Newest rows come first by Id.
            SqlQuery = @"
SELECT `Id`, `RefType`, `RefTrId`, `DocumentNo`, `AspUuid`, `AspStatus`, `RawResponse`, `FirstSubmittedAt`, `UpdatedAt`
FROM `TblEInvoiceSubmission`
WHERE `CompanyId` = @CompanyId
ORDER BY `Id` DESC
LIMIT @Take;";
            // take is clamped to 1..500, so 0 returns one row and 1000 returns 500.
            return (await GetDataListAsync<EInvoiceSubmissionRow>(SqlQuery, new { CompanyId = companyId, Take = Math.Clamp(take, 1, 500) })).ToList();
        }

        public async Task<List<EInvoiceUsageRow>> GetEInvoiceUsageAsync(DateTime from, DateTime to, List<int> regionIds)
        {
            // Each SUM adds up a boolean test, so it counts the matching rows. A null regionIds
            // leaves out the region filter, and otherwise companies are limited to those regions.
            SqlQuery = @"
SELECT s.`CompanyId`, c.`CompanyName`, p.`Name` AS PartnerAspName,
       YEAR(s.`FirstSubmittedAt`) AS Year, MONTH(s.`FirstSubmittedAt`) AS Month,
       SUM(s.`RefType` = 'Invoice') AS Invoices, SUM(s.`RefType` = 'CreditNote') AS CreditNotes,
       SUM(s.`AspUuid` IS NOT NULL) AS Accepted, SUM(s.`AspUuid` IS NULL) AS Rejected
FROM `TblEInvoiceSubmission` s
INNER JOIN `TblCompanies` c ON c.`Id` = s.`CompanyId`
INNER JOIN `TblEInvoicePartnerAsp` p ON p.`Id` = s.`PartnerAspId`
WHERE s.`FirstSubmittedAt` >= @From AND s.`FirstSubmittedAt` < @To"
                + (regionIds == null ? "" : " AND c.`RegionId` IN @RegionIds") + @"
GROUP BY s.`CompanyId`, c.`CompanyName`, p.`Name`, YEAR(s.`FirstSubmittedAt`), MONTH(s.`FirstSubmittedAt`)
ORDER BY Year DESC, Month DESC, c.`CompanyName`;";
            // From is the start of the first day and To is midnight after the last day, used as an
            // exclusive bound, so the whole of the "to" day is included whatever its time of day.
            return (await GetDataListAsync<EInvoiceUsageRow>(SqlQuery,
                new { From = from.Date, To = to.Date.AddDays(1), RegionIds = regionIds ?? new List<int>() })).ToList();
        }

        // ===== Mobile app =====

        /// <summary>One-way, so a server-side breach of the pairing table cannot redeem live codes.</summary>
        public static string HashMobilePairCode(int companyId, string digits)
        {
            // The company id is part of the hashed text, so the same digits give different hashes
            // for different companies.
            return PosSaleRepository.HashToken($"mobile:{companyId}:{digits}");
        }

        /// <summary>Loads the company for a mobile login. A null secret code skips the secret check;
        /// an inactive company or an expired plan is refused.</summary>
        private async Task<TenantLoginData> LoadMobileCompanyAsync(int companyId, string secretCode, string notFoundMessage)
        {
            // The subscription join keeps only rows with Status = 1; a null secret makes the
            // secret condition true, so the lookup is by id alone.
            SqlQuery = @"
SELECT c.Id AS CompanyId, c.CompanyName, c.DbConnectionString AS HashedConnectionString, c.CompanyVatRegNumber AS CompanyTaxId,
       c.SecretCode, p.PlanName AS SubscriptionPlanName, s.EndDate AS SubscriptionExpiryDate, COALESCE(c.IsActive, 1) AS CompanyIsActive
FROM TblCompanies c
LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1
LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
WHERE c.Id = @Id AND (@Secret IS NULL OR c.SecretCode = @Secret);";
            var company = await GetDataSingleAsync<TenantLoginData>(SqlQuery, new { Id = companyId, Secret = secretCode });
            // A missing company, a wrong secret or an empty connection string all raise
            // MobileDeviceGoneException with the caller's message.
            if (company == null || string.IsNullOrEmpty(company.HashedConnectionString))
                throw new MobileDeviceGoneException(notFoundMessage);
            // COALESCE turns a null IsActive into active, so only an explicit false is refused.
            if (!company.CompanyIsActive)
                throw new UnauthorizedAccessException(company.CompanyName + " is not active. Please contact support.");
            // No active subscription counts as expired; the expiry day itself is still allowed,
            // compared by UTC date.
            if (!company.SubscriptionExpiryDate.HasValue || company.SubscriptionExpiryDate.Value.Date < DateTime.UtcNow.Date)
                throw new UnauthorizedAccessException("The subscription plan for " + company.CompanyName + " has expired.");
            return company;
        }

        /// <summary>Company data plus the member's tenant login data and rights. Members other than
        /// the master need the mobile app right.</summary>
        private async Task<TenantLoginData> BuildMobileLoginAsync(TenantLoginData company, MobileUserRow user)
        {
            // The company fields are copied into a new object and the member's tenant identity is
            // added, so the company object passed in is not changed.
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
                UserEmail = user.Email,
                UserName = user.Name,
                IsMaster = user.IsMaster
            };

            // Rights are not set in this method, and the check below reads login.Rights, so this
            // call must come before it.
            await AttachTenantLoginData(login);

            // Anyone outside the master may be switched off the phone app while keeping their logins.
            if (!login.IsMaster && !(login.Rights?.Any(r => r.Activity == FiscalApp.Models.AppActivity.MobileApp && r.ViewRight) ?? false))
                throw new UnauthorizedAccessException("Your account does not have access to the Fiscal mobile app. Ask your administrator to enable \"Mobile App\" in your user rights.");

            return login;
        }

        private static string Clip(string value, int max)
        {
            // Blank input gives null; other input is trimmed and then cut to max characters, so "
            // abcdef " with max 3 gives "abc".
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Length <= max ? value.Trim() : value.Trim()[..max];
        }
    }
}
