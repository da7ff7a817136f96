/*
 * Adds role-based permission checks, draft rules and tenant currency lookups to the database base
 * class that repositories inherit. IsUserAuthorizeAsync is the one gate: it requires the checked
 * user to be the authenticated request user, picks the right column for the RightType, and reads
 * it from the user's role rights for the activity. The Ensure helpers call it and throw
 * UnauthorizedAccessException on refusal. EnsureModifyRightAsync tries, in order, the full Modify
 * right, the creator's own draft when draftAware is set, and finally the ModifyOneDay right within
 * 24 hours of CreatedAt. Every method overwrites the inherited SqlQuery before querying.
 */
using System;
using System.Threading.Tasks;
using MySqlConnector;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public class RepoBase : Database
    {
        protected RepoBase(ITenantContext tenantContext) : base(tenantContext)
        {

        }

        /// <summary>
        /// Joins user, role and role rights, filtered to an active user and the given activity, and
        /// returns the selected right column as a bool.
        /// </summary>
        protected async Task<bool> IsUserAuthorizeAsync(int UserId, AppActivity activity, RightType rightType)
        {
            // A zero or negative id is refused before the identity check or any query.
            if (UserId <= 0) return false;
            // The authenticated caller must be the user being checked; with no request identity
            // nothing is authorised.
            if (RequestIdentity.AuthenticatedUserId != UserId) return false;
            SqlQuery = "";
            // The cases differ only in which right column is selected; a RightType without a case
            // here falls to default and is refused.
            switch (rightType)
            {
                case RightType.View:
                    SqlQuery = @"SELECT ri.ViewRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.Create:
                    SqlQuery = @"SELECT ri.CreateRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.ModifyOneDay:
                    SqlQuery = @"SELECT ri.ModifyOneDayRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.Modify:
                    SqlQuery = @"SELECT ri.ModifyRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.Cancel:
                    SqlQuery = @"SELECT ri.CancelRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.Delete:
                    SqlQuery = @"SELECT ri.DeleteRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                case RightType.Print:
                    SqlQuery = @"SELECT ri.PrintRight FROM `tblappuser` u  LEFT JOIN tblrole r ON r.Id=u.RoleId LEFT JOIN tblroleright ri ON ri.RoleId=r.Id 
                                 WHERE u.id=@UserId AND u.IsActive=1 AND ri.Activity=@Activity";
                    break;
                default: return false;
            }



            // SqlQuery is reset to empty first, so any path that leaves it unset denies rather
            // than running an earlier method's query.
            if (string.IsNullOrEmpty(SqlQuery)) return false;
            // The activity is passed as its integer value to match ri.Activity.
            return await ExecuteScalarAsync<bool>(SqlQuery, new { UserId, Activity = (int)activity });
        }

        protected async Task EnsureCreateRightAsync(int userId, AppActivity activity, string documentName)
        {
            if (!await IsUserAuthorizeAsync(userId, activity, RightType.Create))
                throw new UnauthorizedAccessException($"Not authorised to create {documentName}.");
        }

        // Throws unless the user holds the given right on the activity.
        protected async Task EnsureRightAsync(int userId, AppActivity activity, RightType rightType, string action)
        {
            if (!await IsUserAuthorizeAsync(userId, activity, rightType))
                throw new UnauthorizedAccessException($"Not authorised to {action}.");
        }

        protected async Task EnsureDeleteRightAsync(int userId, AppActivity activity, string documentName)
        {
            if (!await IsUserAuthorizeAsync(userId, activity, RightType.Delete))
                throw new UnauthorizedAccessException($"Not authorised to delete {documentName}.");
        }

        protected async Task EnsureCancelRightAsync(int userId, AppActivity activity, string documentName)
        {
            if (!await IsUserAuthorizeAsync(userId, activity, RightType.Cancel))
                throw new UnauthorizedAccessException($"Not authorised to cancel {documentName}.");
        }

        // Refuses a save-as-draft against a row that was already saved (Status != Draft), so a
        // saved row cannot regress to draft.
        protected async Task EnsureDraftSaveAllowedAsync(string tableName, int id, bool savingAsDraft, string documentName)
        {
            // Only draft saves of existing rows are checked; a new row (id 0 or less) or a normal
            // save returns at once.
            if (!savingAsDraft || id <= 0) return;
            var status = await ExecuteScalarAsync<int?>($"SELECT `Status` FROM `{tableName}` WHERE `Id` = @Id;", new { Id = id });
            // A missing row (null status) passes; an existing row passes only while its status is
            // still Draft.
            if (status.HasValue && status.Value != (int)TransactionStatus.Draft)
                throw new InvalidOperationException($"This {documentName} is already saved and cannot be saved as a draft again.");
        }

        // A user may always repair their own un-saved draft, even without a role Modify right:
        // the row belongs to them, sits at status Draft, and the caller must hold the activity's
        // create right today.
        protected async Task<bool> CanEditOwnDraftAsync(int userId, AppActivity activity, string tableName, long id)
        {
            if (userId <= 0 || id <= 0) return false;
            var row = await GetDataSingleAsync<(int Status, int UserIdAdd)>(
                $"SELECT `Status`, `UserIdAdd` FROM `{tableName}` WHERE `Id` = @Id;", new { Id = id });
            // Both conditions must hold: a draft created by another user, or a saved row created
            // by this user, returns false without checking rights.
            if (row.Status != (int)TransactionStatus.Draft || row.UserIdAdd != userId) return false;
            return await IsUserAuthorizeAsync(userId, activity, RightType.Create);
        }

        protected async Task EnsureModifyRightAsync(int? userId, AppActivity activity, string tableName, long id, string documentName, bool draftAware = false)
        {
            // Unlike the other checks, a null or non-positive user id throws instead of refusing
            // quietly.
            if (userId == null || userId <= 0) throw new ArgumentNullException(nameof(userId), "Invalid user");
            // A full Modify right allows the edit regardless of the row's age.
            if (await IsUserAuthorizeAsync(userId.Value, activity, RightType.Modify)) return;
            // The creator's own draft: always repairable while they still can raise the
            // document (opt-in).
            if (draftAware && await CanEditOwnDraftAsync(userId.Value, activity, tableName, id)) return;

            var createdAt = await ExecuteScalarAsync<DateTime?>($"SELECT `CreatedAt` FROM `{tableName}` WHERE `Id` = @Id;", new { Id = id });
            // CreatedAt is compared with DateTime.UtcNow, so it is treated as UTC. For example, a
            // row created 23 hours ago is inside the window, while one created 25 hours ago is
            // outside it; a missing row or null CreatedAt counts as outside.
            var isOldEnoughForOneDayRight = createdAt != null && DateTime.UtcNow - createdAt.Value <= TimeSpan.FromHours(24);
            // Outside the window the error says the full Modify right is required, since
            // ModifyOneDay no longer applies.
            if (!isOldEnoughForOneDayRight)
                throw new UnauthorizedAccessException($"Not authorised to modify this {documentName} after 24 hours. Modify right is required.");

            // Inside the window the user still needs the ModifyOneDay right for the activity.
            if (!await IsUserAuthorizeAsync(userId.Value, activity, RightType.ModifyOneDay))
                throw new UnauthorizedAccessException($"Not authorised to modify this {documentName}.");
        }

        /// <summary>
        /// Returns every currency row configured for the tenant, base currency included.
        /// </summary>
        protected async Task<System.Collections.Generic.IEnumerable<TenantCurrency>> GetTenantCurrencies()
        {
            SqlQuery = "SELECT * FROM TblTenantCurrency";
            return await GetDataListAsync<TenantCurrency>(SqlQuery);
        }

        protected async Task<TenantCurrency?> GetTenantBaseCurrency()
        {
            // Selects the row flagged IsBaseCurrency = 1 through the single-row helper.
            SqlQuery = "SELECT * FROM TblTenantCurrency WHERE IsBaseCurrency=1";
            return await GetDataSingleAsync<TenantCurrency?>(SqlQuery);
        }
    }
}
