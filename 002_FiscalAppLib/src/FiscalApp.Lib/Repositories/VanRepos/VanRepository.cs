/*
 * Reads and writes van records: their code, name, plate, driver, warehouse, route, branch and
 * active flag. Add and Update both require a code and name and allow a warehouse to belong to only
 * one van. Before saving an active van they call a subscription guard with the tenant's van limit.
 * The list and driver lookups join in display names for the driver, warehouse, route and branch.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos
{
    public class VanRepository : MasterBase, IVanRepository
    {
        public VanRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<Van>> GetAllAsync()
        {
            // The LEFT JOINs keep vans with no driver or route and leave those names null. The
            // INNER JOINs drop any van whose warehouse or branch row is missing.
            SqlQuery = @"
SELECT v.*, u.`Name` AS DriverName, w.`Name` AS WarehouseName, r.`RouteName`, b.`Name` AS BranchName
FROM `TblVan` v
LEFT JOIN `TblAppUser` u ON v.`DriverUserId` = u.`Id`
INNER JOIN `TblWarehouse` w ON v.`WarehouseId` = w.`Id`
LEFT JOIN `TblRoute` r ON v.`RouteId` = r.`Id`
INNER JOIN `TblBranch` b ON v.`BranchId` = b.`Id`
ORDER BY v.`VanName` ASC;";
            return await GetDataListAsync<Van>(SqlQuery);
        }

        public async Task<Van?> GetByIdAsync(int id)
        {
            SqlQuery = "SELECT * FROM `TblVan` WHERE `Id` = @Id;";
            return await GetDataSingleAsync<Van>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(Van model)
        {
            if (string.IsNullOrWhiteSpace(model.VanCode))
                throw new InvalidOperationException("Van Code is required.");
            if (string.IsNullOrWhiteSpace(model.VanName))
                throw new InvalidOperationException("Van Name is required.");
            if (model.WarehouseId <= 0)
                throw new InvalidOperationException("Warehouse is required.");

            // On add, any existing van using this warehouse blocks the insert, whether that van is
            // active or not.
            SqlQuery = "SELECT COUNT(*) FROM `TblVan` WHERE `WarehouseId` = @WarehouseId;";
            if (await ExecuteScalarAsync<int>(SqlQuery, new { WarehouseId = model.WarehouseId }) > 0)
                throw new InvalidOperationException("This warehouse is already assigned to another van.");

            // Subscription sub-limit guards
            if (model.IsActive)
            {
                using var cn = DapperConnection();
                // The guard is called only for active vans, with the tenant's MaxVanLimit and 0 as
                // the final argument. Update passes the van's own Id in that place instead.
                await Helpers.SubscriptionLimitGuard.EnsureVanSlotAsync(cn, null, tenantContext.MaxVanLimit, 0);
            }

            SqlQuery = @"
INSERT INTO `TblVan` (`VanCode`, `VanName`, `VehiclePlateNo`, `DriverUserId`, `WarehouseId`, `RouteId`, `BranchId`, `IsActive`, `UserIdAdd`)
VALUES (@VanCode, @VanName, @VehiclePlateNo, @DriverUserId, @WarehouseId, @RouteId, @BranchId, @IsActive, @UserIdAdd);";
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<bool> UpdateAsync(Van model)
        {
            if (string.IsNullOrWhiteSpace(model.VanCode))
                throw new InvalidOperationException("Van Code is required.");
            if (string.IsNullOrWhiteSpace(model.VanName))
                throw new InvalidOperationException("Van Name is required.");

            // another van already owns this warehouse?
            SqlQuery = "SELECT COUNT(*) FROM `TblVan` WHERE `WarehouseId` = @WarehouseId AND `Id` != @Id;";
            // Excluding the van's own Id lets a van keep its current warehouse while other fields
            // change.
            if (await ExecuteScalarAsync<int>(SqlQuery, new { WarehouseId = model.WarehouseId, Id = model.Id }) > 0)
                throw new InvalidOperationException("This warehouse is already assigned to another van.");

            // Subscription sub-limit guards
            if (model.IsActive)
            {
                using var cn = DapperConnection();
                // An inactive van skips the guard, so deactivating a van is never checked against
                // the limit.
                await Helpers.SubscriptionLimitGuard.EnsureVanSlotAsync(cn, null, tenantContext.MaxVanLimit, model.Id);
            }

            SqlQuery = @"
UPDATE `TblVan` SET
    `VanCode` = @VanCode, `VanName` = @VanName, `VehiclePlateNo` = @VehiclePlateNo,
    `DriverUserId` = @DriverUserId, `WarehouseId` = @WarehouseId, `RouteId` = @RouteId,
    `BranchId` = @BranchId, `IsActive` = @IsActive
WHERE `Id` = @Id;";
            // The row is matched on model.Id. Every listed column is overwritten from the model.
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<Van?> GetByDriverUserIdAsync(int userId)
        {
            // Only active vans are matched. With no ORDER BY, which van is returned is not fixed
            // when one driver has several active vans.
            SqlQuery = @"
SELECT v.*, w.`Name` AS WarehouseName, r.`RouteName`, b.`Name` AS BranchName
FROM `TblVan` v
INNER JOIN `TblWarehouse` w ON v.`WarehouseId` = w.`Id`
LEFT JOIN `TblRoute` r ON v.`RouteId` = r.`Id`
INNER JOIN `TblBranch` b ON v.`BranchId` = b.`Id`
WHERE v.`DriverUserId` = @UserId AND v.`IsActive` = 1
LIMIT 1;";
            return await GetDataSingleAsync<Van>(SqlQuery, new { UserId = userId });
        }
    }
}
