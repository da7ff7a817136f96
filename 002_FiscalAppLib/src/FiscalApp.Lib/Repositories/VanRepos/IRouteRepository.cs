/*
 * Defines sales routes and the customers assigned to them. Route rows are read, added and updated,
 * and customers join or leave a route one at a time or in batches. Updates and membership changes
 * take the acting user id.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.VanSaleModels;
namespace FiscalApp.Lib.Repositories.VanRepos;

public interface IRouteRepository
{
    Task<IEnumerable<Route>>      GetAllAsync();
    Task<Route?>                  GetByIdAsync(int id);
    Task<bool>                    AddAsync(Route model);
    Task<bool>                    UpdateAsync(Route model, int userId);
    Task<IEnumerable<RouteCustomer>> GetCustomersAsync(int routeId);
    Task<bool>                    AddCustomerAsync(int routeId, int customerId, int userId);
    Task<bool>                    RemoveCustomerAsync(int routeId, int customerId, int userId);
    /// <summary>
    /// Returns Client rows offered for adding to the route, filtered by a search text that may be
    /// null.
    /// </summary>
    Task<IEnumerable<Client>>     GetAvailableCustomersAsync(int routeId, string? search);
    Task<bool>                    AddCustomersBatchAsync(int routeId, List<int> customerIds, int userId);
    Task<bool>                    RemoveCustomersBatchAsync(int routeId, List<int> customerIds, int userId);
}
