using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Repository contract for estimate CRUD. Estimates are quote / proposal
/// documents — no journal posting, no stock or batch impact — so this
/// interface adds just one operation on top of the generic CRUD: moving
/// an estimate along its lifecycle (sent / accepted / rejected / cancelled),
/// which stamps the matching decision and user columns.
/// </summary>
public interface IEstimateRepository : ITransactionRepository<EstimateMaster>
{
    /// <summary>
    /// Sets an estimate's workflow status, stamping SentAt / DecisionDate /
    /// SendUserIdFk / DecisionUserIdFk as appropriate. Draft is not a valid
    /// target. Returns true when a row was updated (including an idempotent
    /// same-status set), false when the estimate wasn't found or was cancelled.
    /// </summary>
    Task<bool> SetStatusAsync(int id, EstimateStatus newStatus, int userId);
}
