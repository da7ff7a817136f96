/*
 * Decides which branches and warehouses a user may work in. It combines the HasAllBranchAccess
 * flag on TblAppUser, per-branch rows in TblUserBranchAccess and per-warehouse rows in
 * TblUserWarehouseAccess. Each access method reads the user flag first, and when it is set the
 * grant tables are not consulted. Otherwise a branch row's AllWarehouses value chooses between
 * every warehouse of that branch and only the explicitly granted ones. GetUserAccessConfigAsync
 * returns the raw flag and rows for editing. SaveUserAccessConfigAsync writes them back by
 * replacing all of a user's rows in one transaction.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class UserBranchAccessRepository : MasterBase, IUserBranchAccessRepository
{
    public UserBranchAccessRepository(ITenantContext tenantContext) : base(tenantContext) { }

    public async Task<IEnumerable<Branch>> GetAccessibleBranchesAsync(int userId)
    {
        // If HasAllBranchAccess, return all branches
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        var hasAll = await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId });

        // With the flag set, every branch is returned sorted by name.
        if (hasAll)
        {
            SqlQuery = "SELECT * FROM `TblBranch` ORDER BY `Name`;";
            return await GetDataListAsync<Branch>(SqlQuery);
        }

        // Otherwise, only mapped branches
        SqlQuery = @"
            SELECT b.* FROM `TblBranch` b
            INNER JOIN `TblUserBranchAccess` uba ON b.`Id` = uba.`BranchId`
            WHERE uba.`UserId` = @UserId
            ORDER BY b.`Name`;";

        // Without the flag, only branches that have a TblUserBranchAccess row for this user are
        // returned, sorted by name.
        return await GetDataListAsync<Branch>(SqlQuery, new { UserId = userId });
    }

    /// <summary>
    /// Makes the same decision as GetAccessibleBranchesAsync but returns only Ids. The all-branches
    /// query has no ORDER BY, while the mapped query is ordered by branch name.
    /// </summary>
    public async Task<List<int>> GetAccessibleBranchIdsAsync(int userId)
    {
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        var hasAll = await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId });

        if (hasAll)
        {
            SqlQuery = "SELECT Id FROM `TblBranch`;";
            var data = await GetDataListAsync<int>(SqlQuery);
            // A null result from the helper becomes an empty list, so callers get a list rather
            // than null.
            return data?.ToList() ?? [];
        }

        SqlQuery = @"
            SELECT b.Id FROM `TblBranch` b
            INNER JOIN `TblUserBranchAccess` uba ON b.`Id` = uba.`BranchId`
            WHERE uba.`UserId` = @UserId
            ORDER BY b.`Name`;";

        var result = await GetDataListAsync<int>(SqlQuery, new { UserId = userId });
        return result?.ToList() ?? [];
    }

    /// <summary>
    /// The result is decided at three levels: the user flag, then the branch row's AllWarehouses,
    /// then explicit warehouse rows. Each path that queries returns only active warehouses of the
    /// given branch.
    /// </summary>
    public async Task<IEnumerable<Warehouse>> GetAccessibleWarehousesAsync(int userId, int branchId)
    {
        // Global override
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        var hasAll = await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId });
        if (hasAll)
        {
            SqlQuery = "SELECT * FROM `TblWarehouse` WHERE `BranchId` = @BranchId AND `IsActive` = 1 ORDER BY `Name`;";
            return await GetDataListAsync<Warehouse>(SqlQuery, new { BranchId = branchId });
        }

        // Check if mapped to this branch
        SqlQuery = "SELECT `AllWarehouses` FROM `TblUserBranchAccess` WHERE `UserId` = @UserId AND `BranchId` = @BranchId;";
        // A null value is treated as no grant for this branch and gives an empty list. A value of
        // false moves on to explicit warehouse grants.
        var allWh = await GetDataSingleAsync<bool?>(SqlQuery, new { UserId = userId, BranchId = branchId });

        if (!allWh.HasValue)
        {
            return [];
        }

        if (allWh.Value)
        {
            SqlQuery = "SELECT * FROM `TblWarehouse` WHERE `BranchId` = @BranchId AND `IsActive` = 1 ORDER BY `Name`;";
            return await GetDataListAsync<Warehouse>(SqlQuery, new { BranchId = branchId });
        }

        SqlQuery = @"
            SELECT w.* FROM `TblWarehouse` w
            INNER JOIN `TblUserWarehouseAccess` uwa ON w.`Id` = uwa.`WarehouseId`
            WHERE uwa.`UserId` = @UserId AND uwa.`BranchId` = @BranchId AND w.`IsActive` = 1
            ORDER BY w.`Name`;";

        // Explicit grants must match both the user and this branch in TblUserWarehouseAccess.
        return await GetDataListAsync<Warehouse>(SqlQuery, new { UserId = userId, BranchId = branchId });
    }

    /// <summary>
    /// Unlike GetAccessibleWarehousesAsync, this covers every branch and has no IsActive filter, so
    /// inactive warehouses are included.
    /// </summary>
    public async Task<List<int>> GetAccessibleWarehouseIdsAsync(int userId)
    {
        // Global override
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        var hasAll = await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId });

        if (hasAll)
        {
            SqlQuery = "SELECT `Id` FROM `TblWarehouse`;";
            return (await GetDataListAsync<int>(SqlQuery)).ToList();
        }

        // Union of: warehouses in branches where AllWarehouses=1, plus explicit warehouse grants where AllWarehouses=0
        SqlQuery = @"
SELECT w.`Id`
FROM `TblWarehouse` w
INNER JOIN `TblUserBranchAccess` uba ON w.`BranchId` = uba.`BranchId`
WHERE uba.`UserId` = @UserId AND uba.`AllWarehouses` = 1;";

        // Every warehouse of each branch the user holds with AllWarehouses = 1.
        var fromAllWarehouseBranches = (await GetDataListAsync<int>(SqlQuery, new { UserId = userId })).ToList();

        // Explicit warehouse rows count only when the user's branch row for the same branch has
        // AllWarehouses = 0, so warehouse rows with no such branch row are left out.
        SqlQuery = @"
SELECT w.`Id`
FROM `TblWarehouse` w
INNER JOIN `TblUserWarehouseAccess` uwa ON w.`Id` = uwa.`WarehouseId`
INNER JOIN `TblUserBranchAccess` uba ON uwa.`BranchId` = uba.`BranchId` AND uba.`UserId` = uwa.`UserId`
WHERE uwa.`UserId` = @UserId AND uba.`AllWarehouses` = 0;";

        var fromExplicitGrants = (await GetDataListAsync<int>(SqlQuery, new { UserId = userId })).ToList();

        // Distinct drops Ids found by both queries; for example, [3, 4] and [4, 7] give [3, 4, 7].
        return [.. fromAllWarehouseBranches.Concat(fromExplicitGrants).Distinct()];
    }

    /// <summary>
    /// Returns true for any branch and warehouse when the user flag is set, without checking that
    /// they exist.
    /// </summary>
    public async Task<bool> ValidateAccessAsync(int userId, int branchId, int? warehouseId)
    {
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        if (await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId }))
        {
            return true;
        }

        SqlQuery = "SELECT `AllWarehouses` FROM `TblUserBranchAccess` WHERE `UserId` = @UserId AND `BranchId` = @BranchId;";
        var branchAccess = await GetDataSingleAsync<bool?>(SqlQuery, new { UserId = userId, BranchId = branchId });

        if (!branchAccess.HasValue)
        {
            return false;
        }

        // A null or non-positive warehouseId means only branch access is being checked, which the
        // branch row found above already proves.
        if (warehouseId == null || warehouseId <= 0)
        {
            return true;
        }

        // With AllWarehouses the warehouse only has to belong to the branch. For example,
        // warehouse 12 in branch 2 passes for branch 2 and fails for branch 3.
        if (branchAccess.Value)
        {
            SqlQuery = "SELECT COUNT(*) FROM `TblWarehouse` WHERE `Id` = @WarehouseId AND `BranchId` = @BranchId;";
            return await ExecuteScalarAsync<int>(SqlQuery, new { WarehouseId = warehouseId, BranchId = branchId }) > 0;
        }

        // Otherwise an explicit grant is needed, and the warehouse must itself belong to the
        // branch. A grant row whose BranchId disagrees with the warehouse's branch does not count.
        SqlQuery = "SELECT COUNT(*) FROM `TblUserWarehouseAccess` uwa INNER JOIN `TblWarehouse` w ON w.`Id` = uwa.`WarehouseId` WHERE uwa.`UserId` = @UserId AND uwa.`WarehouseId` = @WarehouseId AND uwa.`BranchId` = @BranchId AND w.`BranchId` = @BranchId;";
        return await ExecuteScalarAsync<int>(SqlQuery, new { UserId = userId, WarehouseId = warehouseId, BranchId = branchId }) > 0;
    }

    public async Task<UserBranchAccessConfig> GetUserAccessConfigAsync(int userId)
    {
        SqlQuery = "SELECT `HasAllBranchAccess` FROM `TblAppUser` WHERE `Id` = @UserId;";
        var hasAll = await GetDataSingleAsync<bool>(SqlQuery, new { UserId = userId });

        // Branch and warehouse rows are loaded whatever the flag says, so the caller sees the
        // stored rows as they are.
        SqlQuery = "SELECT * FROM `TblUserBranchAccess` WHERE `UserId` = @UserId;";

        var branchGrants = (await GetDataListAsync<UserBranchAccessRow>(SqlQuery, new { UserId = userId })).ToList();

        SqlQuery = "SELECT * FROM `TblUserWarehouseAccess` WHERE `UserId` = @UserId;";

        var warehouseGrants = (await GetDataListAsync<UserWarehouseAccessRow>(SqlQuery, new { UserId = userId })).ToList();

        return new UserBranchAccessConfig
        {
            UserId = userId,
            HasAllBranchAccess = hasAll,
            BranchGrants = branchGrants,
            WarehouseGrants = warehouseGrants
        };
    }

    /// <summary>
    /// Updates the flag, deletes all of the user's grant rows, then inserts the rows in config only
    /// when the flag is off. All statements share one connection and transaction, so a failure
    /// leaves the previous setup in place.
    /// </summary>
    public async Task<bool> SaveUserAccessConfigAsync(UserBranchAccessConfig config)
    {
        using var cn = DapperConnection();
        // BeginTransaction needs an open connection, so it is opened here if still closed.
        if (cn.State == System.Data.ConnectionState.Closed)
        {
            cn.Open();
        }

        using var transaction = cn.BeginTransaction();
        try
        {
            // Update HasAllBranchAccess flag in TblAppUser
            SqlQuery = "UPDATE `TblAppUser` SET `HasAllBranchAccess` = @HasAllBranchAccess WHERE `Id` = @UserId;";
            await cn.ExecuteAsync(SqlQuery, new { config.HasAllBranchAccess, config.UserId }, transaction);

            // Clear existing grants
            SqlQuery = "DELETE FROM `TblUserBranchAccess` WHERE `UserId` = @UserId;";
            // Deleting before inserting makes the save a full replacement: rows left out of config
            // are removed, and saving with the flag on leaves the user with no grant rows.
            await cn.ExecuteAsync(SqlQuery, new { config.UserId }, transaction);

            SqlQuery = "DELETE FROM `TblUserWarehouseAccess` WHERE `UserId` = @UserId;";
            await cn.ExecuteAsync(SqlQuery, new { config.UserId }, transaction);

            // Only insert grant rows when granular access is enabled
            if (!config.HasAllBranchAccess)
            {
                foreach (var grant in config.BranchGrants)
                {
                    SqlQuery = @"INSERT INTO `TblUserBranchAccess` (`UserId`, `BranchId`, `AllWarehouses`, `IsDefault`)
                                 VALUES (@UserId, @BranchId, @AllWarehouses, @IsDefault);";
                    // Each row takes its UserId from config, not from the grant, so every inserted
                    // row belongs to this user.
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        config.UserId,
                        grant.BranchId,
                        grant.AllWarehouses,
                        grant.IsDefault
                    }, transaction);
                }

                // Warehouse rows are inserted as given. The read methods use them only where a
                // branch row for the same branch has AllWarehouses = 0.
                foreach (var whGrant in config.WarehouseGrants)
                {
                    SqlQuery = @"INSERT INTO `TblUserWarehouseAccess` (`UserId`, `BranchId`, `WarehouseId`, `IsDefault`)
                                 VALUES (@UserId, @BranchId, @WarehouseId, @IsDefault);";
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        config.UserId,
                        whGrant.BranchId,
                        whGrant.WarehouseId,
                        whGrant.IsDefault
                    }, transaction);
                }
            }

            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            // Rollback also undoes the flag update and the deletes, and the error is rethrown
            // wrapped with the same message.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }
}
