/*
 * Persists van sales routes and the ordered list of customers each route visits, reading and
 * writing the route and route-customer tables through the inherited Dapper helpers. Each method
 * stores its SQL in the inherited SqlQuery field before passing it to a helper. Every method that
 * writes first awaits EnsureRightAsync for the route activity: Add for creating a route, Update
 * for editing it or changing its customers. Customer membership is kept unique per route, and
 * VisitOrder is handed out as one more than the route's current highest value. Single and batch
 * variants exist for adding and removing customers; the batch add wraps its inserts in one
 * transaction.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos
{
    public class RouteRepository : MasterBase, IRouteRepository
    {
        public RouteRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<IEnumerable<Route>> GetAllAsync()
        {
            // The correlated subquery counts route-customer rows per route, so a route with no
            // customers shows CustomerCount 0. The INNER JOIN drops any route whose BranchId has
            // no matching branch row.
            SqlQuery = @"
SELECT r.*, b.`Name` AS BranchName,
       (SELECT COUNT(*) FROM `TblRouteCustomer` rc WHERE rc.`RouteId` = r.`Id`) AS CustomerCount
FROM `TblRoute` r
INNER JOIN `TblBranch` b ON r.`BranchId` = b.`Id`
ORDER BY r.`RouteName` ASC;";
            return await GetDataListAsync<Route>(SqlQuery);
        }

        public async Task<Route?> GetByIdAsync(int id)
        {
            SqlQuery = "SELECT * FROM `TblRoute` WHERE `Id` = @Id;";
            // Unlike GetAllAsync, this returns only the raw route columns, so BranchName and
            // CustomerCount stay at their defaults on the result.
            return await GetDataSingleAsync<Route>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(Route model)
        {
            // The rights check runs before any field validation, so a caller without the Add right
            // gets that failure even when the model is also invalid.
            await EnsureRightAsync(model.UserIdAdd, AppActivity.TblRoute, RightType.Add, "create van routes");

            if (string.IsNullOrWhiteSpace(model.RouteCode))
                throw new InvalidOperationException("Route Code is required.");
            if (string.IsNullOrWhiteSpace(model.RouteName))
                throw new InvalidOperationException("Route Name is required.");
            // Zero or a negative BranchId counts as missing; the value is not looked up in the
            // branch table here.
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Branch is required.");

            SqlQuery = @"
INSERT INTO `TblRoute` (`RouteCode`, `RouteName`, `BranchId`, `IsActive`, `UserIdAdd`)
VALUES (@RouteCode, @RouteName, @BranchId, @IsActive, @UserIdAdd);";
            // The model itself is the Dapper parameter object, so its property names must match
            // the @ placeholders. The result is true when at least one row is reported as
            // affected.
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<bool> UpdateAsync(Route model, int userId)
        {
            // The userId argument is used only for this rights check. The UPDATE takes Id and
            // every other value from the model.
            await EnsureRightAsync(userId, AppActivity.TblRoute, RightType.Update, "modify van routes");

            if (string.IsNullOrWhiteSpace(model.RouteCode))
                throw new InvalidOperationException("Route Code is required.");
            if (string.IsNullOrWhiteSpace(model.RouteName))
                throw new InvalidOperationException("Route Name is required.");
            SqlQuery = @"
UPDATE `TblRoute` SET `RouteCode` = @RouteCode, `RouteName` = @RouteName, `BranchId` = @BranchId, `IsActive` = @IsActive
WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        public async Task<IEnumerable<RouteCustomer>> GetCustomersAsync(int routeId)
        {
            // Customers come back in VisitOrder order. ClientName breaks ties when two rows share
            // a VisitOrder value.
            SqlQuery = @"
SELECT rc.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       -- 0,0 is the column default = no location; return NULL so the van app hides the Directions button
       CASE WHEN c.`LocationLat` = 0 AND c.`LocationLng` = 0 THEN NULL ELSE c.`LocationLat` END AS LocationLat,
       CASE WHEN c.`LocationLat` = 0 AND c.`LocationLng` = 0 THEN NULL ELSE c.`LocationLng` END AS LocationLng
FROM `TblRouteCustomer` rc
INNER JOIN `TblClient` c ON rc.`CustomerId` = c.`Id`
WHERE rc.`RouteId` = @RouteId
ORDER BY rc.`VisitOrder` ASC, c.`ClientName` ASC;";
            return await GetDataListAsync<RouteCustomer>(SqlQuery, new { RouteId = routeId });
        }

        public async Task<bool> AddCustomerAsync(int routeId, int customerId, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblRoute, RightType.Update, "modify van routes");

            // Check duplicate
            SqlQuery = "SELECT COUNT(*) FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId AND `CustomerId` = @CustomerId;";
            // A customer already on this route makes the call throw rather than return false, so
            // callers must handle the exception.
            var exists = await ExecuteScalarAsync<int>(SqlQuery, new { RouteId = routeId, CustomerId = customerId }) > 0;
            if (exists)
                throw new InvalidOperationException("This customer is already on the route.");

            // Get next visit order
            SqlQuery = "SELECT COALESCE(MAX(`VisitOrder`), 0) + 1 FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId;";
            // COALESCE makes an empty route start at 1. With existing orders 1, 2 and 5, MAX is 5
            // and the new customer gets 6, so gaps left by removals are not refilled.
            var nextOrder = await ExecuteScalarAsync<int>(SqlQuery, new { RouteId = routeId });

            SqlQuery = "INSERT INTO `TblRouteCustomer` (`RouteId`, `CustomerId`, `VisitOrder`) VALUES (@RouteId, @CustomerId, @VisitOrder);";
            return await ExecuteAsync(SqlQuery, new { RouteId = routeId, CustomerId = customerId, VisitOrder = nextOrder }) > 0;
        }

        public async Task<bool> RemoveCustomerAsync(int routeId, int customerId, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblRoute, RightType.Update, "modify van routes");

            SqlQuery = "DELETE FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId AND `CustomerId` = @CustomerId;";
            return await ExecuteAsync(SqlQuery, new { RouteId = routeId, CustomerId = customerId }) > 0;
        }

        public async Task<IEnumerable<Client>> GetAvailableCustomersAsync(int routeId, string? search)
        {
            SqlQuery = @"
SELECT c.`Id`, c.`ClientName`, c.`ClientCode`
FROM `TblClient` c
WHERE c.`TypeCode` = 'C' AND c.`IsActive` = 1
  AND c.`Id` NOT IN (SELECT `CustomerId` FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId)
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%'))
ORDER BY c.`ClientName` ASC
LIMIT 200;";
            // A null, empty or whitespace search becomes null, which makes the @Search IS NULL
            // branch match every row. The list leaves out customers already on this route and
            // never returns more than 200 rows.
            return await GetDataListAsync<Client>(SqlQuery, new { RouteId = routeId, Search = string.IsNullOrWhiteSpace(search) ? null : search });
        }

        public async Task<bool> AddCustomersBatchAsync(int routeId, List<int> customerIds, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblRoute, RightType.Update, "modify van routes");

            // An empty list returns true straight after the rights check, without touching the
            // database.
            if (!customerIds.Any()) return true;

            SqlQuery = "SELECT COALESCE(MAX(`VisitOrder`), 0) FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId;";
            // Unlike AddCustomerAsync, this reads the current MAX without the + 1, because the
            // loop increments before each insert. It runs on its own connection, outside the
            // transaction opened below.
            var nextOrder = await ExecuteScalarAsync<int>(SqlQuery, new { RouteId = routeId });

            using var cn = DapperConnection();
            // Dapper's helpers can open a closed connection themselves, but BeginTransaction needs
            // an open one, so the connection is opened here first.
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                foreach (var cid in customerIds)
                {
                    // The counter advances for every id, even one the NOT EXISTS clause skips.
                    // With MAX 5 and ids [10, 11] where 10 is already on the route, 10 is skipped
                    // and 11 is inserted with VisitOrder 7.
                    nextOrder++;
                    SqlQuery = @"
INSERT INTO `TblRouteCustomer` (`RouteId`, `CustomerId`, `VisitOrder`)
SELECT @RouteId, @CustomerId, @VisitOrder
WHERE NOT EXISTS (SELECT 1 FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId AND `CustomerId` = @CustomerId);";
                    // Every insert passes the transaction, so all of them commit together or none
                    // do.
                    await cn.ExecuteAsync(SqlQuery, new { RouteId = routeId, CustomerId = cid, VisitOrder = nextOrder }, transaction);
                }
                transaction.Commit();
                return true;
            }
            catch
            {
                // Any failure undoes every insert already made in this batch, then the original
                // exception is rethrown to the caller.
                transaction.Rollback();
                throw;
            }
        }

        public async Task<bool> RemoveCustomersBatchAsync(int routeId, List<int> customerIds, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblRoute, RightType.Update, "modify van routes");

            if (!customerIds.Any()) return true;
            SqlQuery = "DELETE FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId AND `CustomerId` IN @CustomerIds;";
            // Dapper expands the list into one parameter per id for the IN clause. The result is
            // false when none of the ids were on the route.
            return await ExecuteAsync(SqlQuery, new { RouteId = routeId, CustomerIds = customerIds }) > 0;
        }
    }
}
