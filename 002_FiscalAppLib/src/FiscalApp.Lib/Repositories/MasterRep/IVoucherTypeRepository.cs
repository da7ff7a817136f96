/*
 * Voucher types use the shared master repository's members unchanged.
 */
using FiscalApp.Models;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IVoucherTypeRepository : IMasterRepository<VoucherType>
{
}
