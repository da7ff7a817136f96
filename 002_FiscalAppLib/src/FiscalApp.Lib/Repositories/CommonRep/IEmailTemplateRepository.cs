/*
 * Email templates per voucher type: list by vchTypeId, fetch one by id, add, update and delete.
 */
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface IEmailTemplateRepository
    {
        Task<IEnumerable<EmailTemplate>> GetByVchTypeIdAsync(int vchTypeId);
        /// <summary>
        /// May return null when no template has that id.
        /// </summary>
        Task<EmailTemplate?> GetByIdAsync(int id);
        Task<bool> AddAsync(EmailTemplate model);
        Task<bool> UpdateAsync(EmailTemplate model);
        Task<bool> DeleteAsync(int id);
    }
}
