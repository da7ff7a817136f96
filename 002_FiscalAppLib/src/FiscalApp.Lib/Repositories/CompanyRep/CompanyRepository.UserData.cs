/*
 * Creates or updates a company's login record for a tenant user, and resolves a company's
 * e-invoicing partner route. SaveUserDataAsync validates the model and opens the tenant database
 * to read the user's password. It then checks whether a TblCompanyUser row already exists and
 * authorises the acting user for Add or Modify accordingly. Only after that does it insert or
 * update, enforcing email uniqueness. GetFenrezoAspRouteAsync reads one joined link/partner row
 * and turns it into a route plus the stored encrypted secret.
 */
using Dapper;
using FiscalApp.Lib;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EInvoicingModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        public async Task<bool> SaveUserDataAsync(CompanyUser companyUser, int actingUserId)
        {
            // Checks run in order and throw a plain Exception on the first failure, so nothing is
            // read or written for an invalid model.
            if (companyUser == null)
            { throw new Exception("Invalid user model!!!"); }
            if (companyUser.CompanyId <= 0)
            { throw new Exception("Invalid company model!!!"); }
            if (companyUser.TenantAppUserId <= 0)
            { throw new Exception("Invalid App User Id!!!"); }
            if (string.IsNullOrEmpty(companyUser.Email))
            { throw new Exception("Invalid Email!!!"); }
            companyUser.Email = companyUser.Email.Trim();

            //---------------------------
            string? tenantConnection = await GetTenantConnectionStringAsync(companyUser.CompanyId, companyUser?.secret_code ?? "");
            // A null or empty tenant connection string aborts before any database work.
            if (string.IsNullOrEmpty(tenantConnection))
            { throw new Exception("Failed to retreive connection details of tenant database!!!"); }

            string passwordString = "";
            //---------------------------

            try
            {
                using IDbConnection dbConnection = DapperConnection(tenantConnection);
                SqlQuery = "SELECT * FROM TblAppUser WHERE Id=@Id";
                // Looks the user up in the tenant database by TenantAppUserId; a missing row
                // throws, and the catch rethrows with the same message.
                var appUser = await dbConnection.QueryFirstOrDefaultAsync(SqlQuery, new { Id = companyUser?.TenantAppUserId, });
                if (appUser == null)
                { throw new Exception("Could not fetch user data from tenant database!"); }

                // The password is copied as-is from the tenant row, so the company login always
                // mirrors the tenant's stored value on both insert and update.
                passwordString = appUser.Password;
            }
            catch (Exception ex)
            { throw new Exception(ex.Message, ex); }
            //---------------------------

            SqlQuery = "SELECT * FROM TblCompanyUser WHERE CompanyId=@companyId AND TenantAppUserId=@TenantAppUserId";
            // This lookup goes through GetDataSingleAsync rather than the tenant connection, and
            // its result decides both the right required and insert versus update.
            var userModel = await GetDataSingleAsync<CompanyUser>(SqlQuery,
                new
                {
                    companyId = companyUser.CompanyId,
                    TenantAppUserId = companyUser.TenantAppUserId
                });

            // An existing row requires Modify, a new one requires Add; the check uses the tenant
            // connection and the acting user, and runs before any write.
            if (await IsTenantUserAuthorizedAsync(tenantConnection, actingUserId, 
                AppActivity.UserManagement, userModel != null ? RightType.Modify : RightType.Add) == false)
            { throw new UnauthorizedAccessException("Not authorised to post users to the login system."); }

            if (userModel == null)
            {

                // Excluding Id 0 means any existing row with this email blocks the insert.
                if (await IsEmailExist(companyUser.Email, 0))
                { throw new Exception("Email already exist!!!"); }

                SqlQuery = @"INSERT INTO TblCompanyUser 
                                 (CompanyId,Email,Password,IsMaster,IsActive,TenantAppUserId) 
                                 VALUES 
                                 (@CompanyId,@Email,@Password,@IsMaster,@IsActive,@TenantAppUserId);";

                // New logins are always created as non-master and active.
                await ExecuteAsync(SqlQuery, new
                {
                    CompanyId = companyUser.CompanyId,
                    Email = companyUser.Email,
                    Password = passwordString,
                    IsMaster = 0,
                    IsActive = 1,
                    TenantAppUserId = companyUser.TenantAppUserId,
                });
            }
            else
            {
                //check if the given email is used by another user, if yes throw error
                if (await IsEmailExist(companyUser.Email, userModel.Id))
                { throw new Exception("Email already exist!!!"); }

                //update
                SqlQuery = @"UPDATE TblCompanyUser SET Email=@Email,Password=@Password 
                                            WHERE Id=@Id";
                // Only Email and Password change; passing the row's own Id lets a user keep their
                // current email without tripping the uniqueness check.
                await ExecuteAsync(SqlQuery, new
                {
                    Email = companyUser.Email,
                    Password = passwordString,
                    Id = userModel.Id
                });
            }

            // Every path that does not throw returns true.
            return true;
        }


        /// <summary>
        /// Resolves which ASP the given company sends through: returns the assigned
        /// partner ASP joined with the company's link details (Client-ID and the
        /// at-rest encrypted Client-Secret). Null when the company has no ASP.
        /// When the partner ASP is switched off, the route is reported as Retired
        /// whatever link status the row still carries.
        /// The returned encrypted-secret string is the raw ciphertext; callers decrypt it.
        /// </summary>
        /// <returns>The resolved route (null when unrouted) paired with the at-rest encrypted secret.</returns>
        public async Task<(FenrezoAspRoute? Route, string EncryptedClientSecret)> GetFenrezoAspRouteAsync(int companyId)
        {
            // The inner join means a link whose partner ASP row is absent returns nothing, same as
            // no link; IFNULL turns a null ClientId into an empty string.
            var row = await GetDataSingleAsync<FenrezoRouteRow>(@"
SELECT l.`CompanyId`, l.`PartnerAspId`, p.`AspCode`, p.`Environment`, p.`BaseUrl`, p.`SubmitPath`, l.`Trn`,
       IFNULL(l.`ClientId`, '') AS ClientId, l.`ClientSecretEncrypted`, l.`Status`, p.`IsActive` AS PartnerActive
FROM `TblCompanyEInvoiceLink` l
INNER JOIN `TblEInvoicePartnerAsp` p ON p.`Id` = l.`PartnerAspId`
WHERE l.`CompanyId` = @CompanyId;", new { CompanyId = companyId });

            // An unrouted company yields null for both the route and the secret.
            if (row == null) return (null, null);

            var route = new FenrezoAspRoute
            {
                CompanyId = row.CompanyId,
                PartnerAspId = row.PartnerAspId,
                AspCode = row.AspCode,
                Environment = row.Environment,
                BaseUrl = row.BaseUrl,
                SubmitPath = row.SubmitPath,
                Trn = row.Trn,
                ClientId = row.ClientId,
                // Partner off ⇒ the route is dead regardless of what the stale
                // link status says; otherwise surface the link status verbatim.
                Status = row.PartnerActive ? row.Status : EInvoiceLinkStatus.Retired,
            };
            // The secret is passed back exactly as stored, still encrypted.
            return (route, row.ClientSecretEncrypted);
        }


    }
}
