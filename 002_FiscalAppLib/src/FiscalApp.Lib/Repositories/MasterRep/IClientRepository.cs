/*
 * Client contract for customers and vendors, told apart by a type code: paging, page position,
 * next code, search, statements, and adding a client from a van.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IClientRepository : IMasterRepository<Client>
    {
        Task<IEnumerable<Client>> GetByTypeAsync(char typeCode);
        Task<PagedResult<Client>> GetPageByTypeAsync(char typeCode, string? search, int skip, int take);
        Task<int> GetPagePositionByTypeAsync(char typeCode, int clientId, string? search);
        Task<string> GetNextClientCodeAsync(char typeCode);
        /// <summary>
        /// Search takes its type code as a string, unlike the char that the other methods take.
        /// </summary>
        Task<IEnumerable<Client>> SearchClientAsync(string typeCode, string searchQuery, int limit);
        Task<CustomerStatementResult> GetCustomerStatementAsync(int customerId);
        Task<VendorStatementResult> GetVendorStatementAsync(int vendorId);
        Task<int> AddFromVanAsync(AddClientFromVanRequest request);
    }
}
