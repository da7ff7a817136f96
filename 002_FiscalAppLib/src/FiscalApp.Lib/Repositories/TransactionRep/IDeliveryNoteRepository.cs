using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Repository contract for delivery note CRUD.
/// Matches the IBillRepository shape but uses the Sales module's
/// DeliveryNoteMaster model. The DN has no ledger posting in this
/// schema, so CancelAsync only adjusts the cancel-flag columns.
/// </summary>
public interface IDeliveryNoteRepository : ITransactionRepository<DeliveryNoteMaster>
{
    /// <summary>Sets cancel flags + reason; idempotent. Doesn't touch stock or ledger.</summary>
    Task<bool> CancelAsync(int id, string reason, int userId);
}
