/*
 * Stores client groups in `TblClientGroup` and tracks membership through
 * `TblClient.ClientGroupId`. The simple reads and writes use the inherited base helpers, and every
 * method overwrites the shared `SqlQuery` member before it runs. Add and update first run the name
 * check, which trims the name and rejects one that is blank or duplicated. Assigning members
 * checks the user's right, then opens its own connection and transaction, locks the chosen client
 * rows and runs the currency rule on them before it updates them. Removing members checks the
 * right and runs a single update.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

/// <summary>
/// Client groups = a flat labelling of clients.
/// CRUD is MasterBase like the other simple lists; member assignment goes through right checks
/// and a transaction that locks the affected client rows (SELECT..FOR UPDATE).
/// </summary>
public class ClientGroupRepository : MasterBase, IClientGroupRepository
{
    public ClientGroupRepository(ITenantContext tenantContext) : base(tenantContext) { }

    public async Task<IEnumerable<ClientGroup>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `IsActive`
FROM `TblClientGroup`
ORDER BY `Name` ASC;";
        return await GetDataListAsync<ClientGroup>(SqlQuery);
    }

    public async Task<IEnumerable<ClientGroup>> GetActiveAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `IsActive`
FROM `TblClientGroup`
WHERE `IsActive` = 1
ORDER BY `Name` ASC;";
        return await GetDataListAsync<ClientGroup>(SqlQuery);
    }

    public async Task<ClientGroup> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `IsActive`
FROM `TblClientGroup`
WHERE `Id` = @Id;";
        return await GetDataSingleAsync<ClientGroup>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(ClientGroup model)
    {
        await ValidateAndOptimizeModelAsync(model);
        SqlQuery = @"
INSERT INTO `TblClientGroup` (`Name`, `IsActive`)
VALUES (@Name, @IsActive);";
        // Success means at least one row was inserted. The name was already trimmed and checked
        // for duplicates.
        return await ExecuteAsync(SqlQuery, model) > 0;
    }

    public async Task<bool> UpdateAsync(ClientGroup model)
    {
        await ValidateAndOptimizeModelAsync(model);
        SqlQuery = @"
UPDATE `TblClientGroup`
SET `Name` = @Name, `IsActive` = @IsActive
WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, model) > 0;
    }

    /// <summary>
    /// Refuses while the group still has members, so the UI sees an exception instead of a
    /// silent unlabelling.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        // Counts the clients that still point at this group. Any count above zero throws before
        // the `DELETE`, so a group with members is not removed here.
        SqlQuery = "SELECT COUNT(*) FROM `TblClient` WHERE `ClientGroupId` = @Id;";
        var members = await ExecuteScalarAsync<int>(SqlQuery, new { Id = id });
        if (members > 0)
        {
            throw new InvalidOperationException($"This group has {members} client(s). Remove them from the group or deactivate it instead.");
        }

        SqlQuery = "DELETE FROM `TblClientGroup` WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = @"
UPDATE `TblClientGroup`
SET `IsActive` = @IsActive
WHERE `Id` = @Id;";
        // The bool is written as 1 or 0 so that the `IsActive = 1` filter in `GetActiveAsync`
        // matches it.
        return await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 }) > 0;
    }

    public async Task<IEnumerable<ClientGroupMember>> GetMembersAsync(int groupId)
    {
        SqlQuery = @"
SELECT c.`Id`, c.`ClientCode`, c.`ClientName`, c.`TypeCode`, c.`ClientGroupId`
FROM `TblClient` c
WHERE c.`ClientGroupId` = @GroupId
ORDER BY c.`ClientName` ASC;";
        return await GetDataListAsync<ClientGroupMember>(SqlQuery, new { GroupId = groupId });
    }

    public async Task<IEnumerable<ClientGroupMember>> GetAvailableClientsAsync(int groupId, string? search, char? typeCode)
    {
        // Returns active clients outside this group: ungrouped clients and those in another group,
        // whose group name comes from the left join. A null parameter turns its filter off. The
        // search matches a substring of either the name or the code. Results are sorted by name
        // and capped at 200 rows.
        SqlQuery = @"
SELECT c.`Id`, c.`ClientCode`, c.`ClientName`, c.`TypeCode`, c.`ClientGroupId`, g.`Name` AS ClientGroupName
FROM `TblClient` c
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`
WHERE c.`IsActive` = 1
  AND (c.`ClientGroupId` IS NULL OR c.`ClientGroupId` <> @GroupId)
  AND (@TypeCode IS NULL OR c.`TypeCode` = @TypeCode)
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%'))
ORDER BY c.`ClientName` ASC
LIMIT 200;";
        return await GetDataListAsync<ClientGroupMember>(SqlQuery, new
        {
            GroupId = groupId,
            TypeCode = typeCode?.ToString(),
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
        });
    }

    public async Task<bool> AssignClientsAsync(int groupId, List<int> clientIds, int userId)
    {
        await EnsureRightAsync(userId, AppActivity.ClientGroup, RightType.DataModification, "assign clients to client groups");

        // The right check runs before this shortcut, so even an empty list is checked.
        if (clientIds == null || !clientIds.Any())
        {
            return true;
        }

        var group = await GetByIdAsync(groupId);
        if (group == null)
        {
            throw new InvalidOperationException("Client group not found.");
        }

        // Duplicate ids are dropped, so [5, 5, 7] becomes [5, 7] for both the lock and the update.
        var ids = clientIds.Distinct().ToList();

        using var cn = DapperConnection();
        // Opens the connection only if it is closed, because the transaction needs an open
        // connection.
        if (cn.State == System.Data.ConnectionState.Closed)
        {
            cn.Open();
        }
        using var transaction = cn.BeginTransaction();
        try
        {
            // `FOR UPDATE` holds locks on these rows until commit or rollback. Concurrent writers
            // to the same clients therefore wait while the currency rule runs. Ids that match no
            // client simply return no row, and Dapper expands the list into the `IN` clause.
            SqlQuery = "SELECT `Id`, `ClientName`, `CurrencyId` FROM `TblClient` WHERE `Id` IN @ClientIds FOR UPDATE;";
            var clients = (await cn.QueryAsync<(int Id, string ClientName, int CurrencyId)>(
                SqlQuery, new { ClientIds = ids }, transaction)).ToList();

            // Re-validate against the rows just locked, inside the transaction.
            await ClientGroupCurrencyRule.EnsureAsync(cn, groupId, clients, transaction);

            // Uses the same distinct id list as the locking select, inside the same transaction.
            SqlQuery = "UPDATE `TblClient` SET `ClientGroupId` = @GroupId WHERE `Id` IN @ClientIds;";
            await cn.ExecuteAsync(SqlQuery, new { GroupId = groupId, ClientIds = ids }, transaction);

            transaction.Commit();
            return true;
        }
        catch
        {
            // Any failure rolls back every change, including a currency rule rejection, and the
            // exception is rethrown to the caller.
            transaction.Rollback();
            throw;
        }
    }

    public async Task<bool> RemoveClientsAsync(int groupId, List<int> clientIds, int userId)
    {
        await EnsureRightAsync(userId, AppActivity.ClientGroup, RightType.DataModification, "remove clients from client groups");

        if (clientIds == null || !clientIds.Any())
        {
            return true;
        }

        // Only clears clients currently in this group, so a client listed here but in another
        // group keeps its group. The method returns true whatever the number of rows affected.
        SqlQuery = "UPDATE `TblClient` SET `ClientGroupId` = NULL WHERE `ClientGroupId` = @GroupId AND `Id` IN @ClientIds;";
        await ExecuteAsync(SqlQuery, new { GroupId = groupId, ClientIds = clientIds.Distinct().ToList() });
        return true;
    }

    public async Task<bool> ValidateAndOptimizeModelAsync(ClientGroup model)
    {
        // Trims the caller's model in place, so the trimmed name is what gets stored.
        model.Name = model.Name?.Trim();

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new InvalidOperationException("Client group name is required.");
        }

        // `Id <> @Id` excludes the row being updated from the count. For a model whose `Id`
        // matches no row, any group with the same name counts as a duplicate.
        SqlQuery = @"
SELECT COUNT(*) FROM `TblClientGroup`
WHERE `Name` = @Name AND `Id` <> @Id;";
        var duplicates = await ExecuteScalarAsync<int>(SqlQuery, new { model.Name, model.Id });
        if (duplicates > 0)
        {
            throw new InvalidOperationException($"A client group named '{model.Name}' already exists.");
        }

        return true;
    }
}
