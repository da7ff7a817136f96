/*
 * Manages user groups in TblRole, their per-activity rights in TblRoleRight, and which TblAppUser
 * rows belong to each group. GetByIdAsync loads the role row and then fills its Rights list with a
 * second query. AddAsync and UpdateAsync validate first, then open their own connection and
 * transaction. SaveRightsAsync replaces every right of the role inside that same transaction, so
 * the role row and its rights commit or roll back together. UpdateMembersAsync moves users into or
 * out of a group in a single transaction, sending detached users to a chosen destination group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UserModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class RoleRepository : MasterBase, IMasterRepository<Role>
    {
        public RoleRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<Role>> GetAllAsync()
        {
            SqlQuery = @"SELECT `Id`, `RoleName`, `Description`,`DefaultLandingRoute`, `CreatedAt`, `UpdatedAt` FROM `TblRole` ORDER BY `RoleName` ASC;";
            return await GetDataListAsync<Role>(SqlQuery);
        }

        public Task<IEnumerable<Role>> GetActiveAsync() => GetAllAsync();

        public async Task<Role> GetByIdAsync(int id)
        {
            SqlQuery = @"SELECT `Id`, `RoleName`, `Description`,`DefaultLandingRoute`, `CreatedAt`, `UpdatedAt` FROM `TblRole` WHERE `Id` = @Id;";
            var role = await GetDataSingleAsync<Role>(SqlQuery, new { Id = id });
            // An unknown id returns null without querying rights.
            if (role == null) return null;

            SqlQuery = @"SELECT `RoleId`, `Activity`, `ViewRight`, `CreateRight`, `ModifyOneDayRight`, `ModifyRight`, `CancelRight`, `DeleteRight`, `PrintRight` FROM `TblRoleRight` WHERE `RoleId` = @RoleId;";
            // Only activities with at least one granted flag are ever stored, so Rights lists just
            // those activities.
            role.Rights = (await GetDataListAsync<RoleRight>(SqlQuery, new { RoleId = id })).ToList();
            return role;
        }

        public async Task<bool> AddAsync(Role model)
        {
            await ValidateAndOptimizeModelAsync(model);
            using IDbConnection cn = DapperConnection();
            // BeginTransaction needs an open connection, so a closed one is opened explicitly.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = @"INSERT INTO `TblRole` (`RoleName`, `Description`,`DefaultLandingRoute`) VALUES (@RoleName, @Description,@DefaultLandingRoute); SELECT LAST_INSERT_ID();";
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on this connection, so
                // the scalar is the new role's auto-increment id.
                int newRoleId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.RoleName, model.Description, model.DefaultLandingRoute }, transaction);
                // Id must be set before SaveRightsAsync, which stamps it onto every right it
                // inserts.
                model.Id = newRoleId;

                await SaveRightsAsync(cn, transaction, model);
                transaction.Commit();
                return newRoleId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The exception is rethrown with the same message, and the original is kept as the
                // inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UpdateAsync(Role model)
        {
            await ValidateAndOptimizeModelAsync(model);
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = @"UPDATE `TblRole` SET `RoleName` = @RoleName, `Description` = @Description,`DefaultLandingRoute`=@DefaultLandingRoute WHERE `Id` = @Id;";
                // The return value reflects only the role row; the rights are rewritten regardless
                // of this count.
                int rows = await cn.ExecuteAsync(SqlQuery, new { model.RoleName, model.Description,model.DefaultLandingRoute, model.Id }, transaction);

                await SaveRightsAsync(cn, transaction, model);
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }


        private async Task SaveRightsAsync(IDbConnection cn, IDbTransaction transaction, Role model)
        {
            // The delete runs before the empty-list check, so a null or empty Rights list clears
            // all rights of the role.
            SqlQuery = @"DELETE FROM `TblRoleRight` WHERE `RoleId` = @RoleId;";
            await cn.ExecuteAsync(SqlQuery, new { RoleId = model.Id }, transaction);

            if (model.Rights == null || !model.Rights.Any()) return;
            // Rights whose flags are all false are dropped; an activity with only ViewRight set is
            // kept.
            var rightsToInsert = model.Rights
                .Where(r => r.ViewRight || r.CreateRight || r.ModifyOneDayRight || r.ModifyRight || r.CancelRight || r.DeleteRight || r.PrintRight)
                .ToList();
            if (!rightsToInsert.Any()) return;
            // RoleId is written onto the caller's own RoleRight objects.
            foreach (var right in rightsToInsert) right.RoleId = model.Id;

            // Cancel is only valid on activities that can actually be cancelled —
            // clear it at the data layer so it can't be granted through any other path.
            SqlQuery = @"
INSERT INTO `TblRoleRight` (`RoleId`, `Activity`, `ViewRight`, `CreateRight`, `ModifyOneDayRight`, `ModifyRight`, `CancelRight`, `DeleteRight`, `PrintRight`)
VALUES (@RoleId, @Activity, @ViewRight, @CreateRight, @ModifyOneDayRight, @ModifyRight, @CancelRight, @DeleteRight, @PrintRight);";
            // Dapper executes the INSERT once per element of the sequence; Activity is sent as its
            // integer value.
            await cn.ExecuteAsync(SqlQuery, rightsToInsert.Select(r => new
            {
                r.RoleId,
                Activity = (int)r.Activity,
                r.ViewRight,
                r.CreateRight,
                r.ModifyOneDayRight,
                r.ModifyRight,
                CancelRight = r.CancelRight && ActivityRegistry.IsCancellable(r.Activity),
                r.DeleteRight,
                r.PrintRight
            }), transaction);
        }

        /// <summary>
        /// Attach users to a user group and/or detach them. Detached users have no role left,
        /// so they are moved to <paramref name="request"/>'s MoveToRoleId in the same transaction —
        /// a user must never end up group-less.
        /// </summary>
        public async Task<int> UpdateMembersAsync(int roleId, RoleMembersRequest request, int actingUserId)
        {
            // Null lists become empty, ids of zero or below are dropped, and duplicates are
            // removed, so [3, 3, 0, -1] becomes [3].
            var attach = (request.AttachUserIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
            var detach = (request.DetachUserIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();

            // A user listed in both attach and detach is rejected before any database work.
            if (attach.Intersect(detach).Any())
                throw new InvalidOperationException("A user cannot be attached and detached at the same time.");
            // With nothing to change, the method returns 0 without opening a connection.
            if (attach.Count == 0 && detach.Count == 0) return 0;
            // A user editing their own group could remove their own
            // administrative rights and lock themselves out.
            if (attach.Contains(actingUserId) || detach.Contains(actingUserId))
                throw new InvalidOperationException("You cannot change your own user group. Ask another administrator.");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                int exists = await cn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*) FROM `TblRole` WHERE `Id` = @Id;", new { Id = roleId }, transaction);
                if (exists == 0)
                    throw new InvalidOperationException("User group not found.");

                int changed = 0;
                if (attach.Count > 0)
                {
                    // RoleId <> @RoleId skips users already in the group, so changed counts only
                    // real moves; ids with no user row match nothing.
                    changed += await cn.ExecuteAsync(
                        @"UPDATE `TblAppUser` SET `RoleId` = @RoleId WHERE `Id` IN @Ids AND `RoleId` <> @RoleId;",
                        new { RoleId = roleId, Ids = attach }, transaction);
                }

                // The attach UPDATE has already run at this point; if a destination check fails,
                // the rollback in the catch undoes it.
                if (detach.Count > 0)
                {
                    // A null MoveToRoleId becomes 0 and is rejected, as is moving users into the
                    // same group they are leaving.
                    int moveTo = request.MoveToRoleId ?? 0;
                    if (moveTo <= 0 || moveTo == roleId)
                        throw new InvalidOperationException("Choose the user group to move the detached users to.");

                    int destinationExists = await cn.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM `TblRole` WHERE `Id` = @Id;", new { Id = moveTo }, transaction);
                    if (destinationExists == 0)
                        throw new InvalidOperationException("The user group to move to was not found.");

                    // RoleId = @RoleId limits the move to users currently in this group. Example:
                    // attach [5] and detach [7, 9], where 9 belongs to another group, gives
                    // changed = 1 + 1 = 2.
                    changed += await cn.ExecuteAsync(
                        @"UPDATE `TblAppUser` SET `RoleId` = @MoveTo WHERE `Id` IN @Ids AND `RoleId` = @RoleId;",
                        new { MoveTo = moveTo, RoleId = roleId, Ids = detach }, transaction);
                }

                transaction.Commit();
                return changed;
            }
            catch
            {
                // Unlike AddAsync and UpdateAsync, the original exception is rethrown unchanged.
                transaction.Rollback();
                throw;
            }
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblRole` WHERE `Id` = @Id;";
            // This runs a single DELETE on TblRole and returns true when a row was removed.
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive) => throw new NotSupportedException("Roles do not support an active/inactive status.");

        public async Task<bool> ValidateAndOptimizeModelAsync(Role model)
        {
            // A null name becomes the empty string, so it fails the required check on the next
            // line.
            model.RoleName = model.RoleName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(model.RoleName)) throw new InvalidOperationException("Role name is required.");

            // The Id <> @Id condition excludes the role itself, so an update may keep its current
            // name.
            SqlQuery = @"SELECT COUNT(*) FROM `TblRole` WHERE `RoleName` = @RoleName AND `Id` <> @Id;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { model.RoleName, model.Id }) > 0)
                throw new InvalidOperationException($"A role named '{model.RoleName}' already exists.");

            return true;
        }
    }
}
