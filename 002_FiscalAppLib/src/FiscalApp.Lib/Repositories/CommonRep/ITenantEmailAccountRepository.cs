/*
 * Reads and saves the tenant's email account; reading may yield null.
 */
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface ITenantEmailAccountRepository
    {
        Task<TenantEmailAccount?> GetAsync();
        Task<bool> SaveAsync(TenantEmailAccount model, int userId);
    }
}
