/*
 * Declares reading and updating the tenant company record, with its logo saved separately as raw
 * bytes.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface ITenantCompanyRepository
    {
        Task<TenantCompany?> Get();
        Task<bool> UpdateAsync(TenantCompany model);
        Task<bool> UpdateLogoAsync(byte[] logoBytes);
    }
}
