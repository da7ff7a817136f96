/*
 * Purchase order contract: the generic transaction CRUD plus a cancel that takes a reason and a
 * user id.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.TransModels.PurchaseModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

public interface IPurchaseOrderRepository : ITransactionRepository<PurchaseOrderMaster>
{
    Task<bool> CancelAsync(int id, string reason, int userId);
}
