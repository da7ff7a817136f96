/*
 * Employee contract adding the active salesmen and a limited search that can be narrowed to
 * salesmen.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IEmployeeRepository : IMasterRepository<Employee>
{
    Task<IEnumerable<Employee>> GetActiveSalesMenAsync();
    Task<IEnumerable<Employee>> SearchAsync(string searchQuery, bool SalesmanOnly, int limit);
}
