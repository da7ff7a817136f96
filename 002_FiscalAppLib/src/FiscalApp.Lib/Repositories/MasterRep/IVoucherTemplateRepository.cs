/*
 * Declares print template storage by voucher type: listing, optionally for one type, fetching by
 * id or a type's default, adding, updating, deleting, and making one template the default for a
 * user.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IVoucherTemplateRepository
{
    Task<IEnumerable<VoucherTemplate>> GetAllAsync(int? vchTypeId);
    Task<VoucherTemplate?> GetByIdAsync(int id);
    Task<VoucherTemplate?> GetDefaultAsync(int vchTypeId);
    Task<bool> AddAsync(VoucherTemplate model);
    Task<bool> UpdateAsync(VoucherTemplate model);
    Task<bool> SetDefaultAsync(int id, int userId);
    Task<bool> DeleteAsync(int id);
    Task<IEnumerable<VoucherTemplate>> GetAllForVoucherTypeAsync(int vchTypeId);
}
