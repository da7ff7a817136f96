/*
 * Declares listing, reading and saving of employee HR files. It also declares a query for
 * documents that expire within a given number of days, and a parameterless count.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    public interface IEmployeeHrRepository
    {
        Task<List<HrEmployeeListItem>> GetListAsync(HrEmployeeFilter filter, List<int> branchIds);
        Task<EmployeeHrFile?> GetFileAsync(int employeeId, List<int> branchIds);
        Task<int> SaveFileAsync(EmployeeHrFile file, int userId, List<int> branchIds);
        Task<List<HrDocumentExpiry>> GetExpiringAsync(int days, List<int> branchIds);
        Task<int> CountLicensedAsync();
    }
}
