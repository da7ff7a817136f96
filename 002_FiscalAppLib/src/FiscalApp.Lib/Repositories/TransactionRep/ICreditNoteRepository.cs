using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// Credit note CRUD. Beyond the generic header operations it has cancel
/// (which reverses the customer balance and restores stock, spending the
/// refund credit it created) and a UAE e-invoicing retry.
/// </summary>
public interface ICreditNoteRepository : ITransactionRepository<CreditNoteMaster>
{
    /// <summary>Cancels a credit note. Idempotent.</summary>
    Task<bool> CancelAsync(int id, string reason, int userId);

    /// <summary>Retries UAE e-invoicing when it failed after save.</summary>
    Task<bool> ResubmitEInvoiceAsync(int creditNoteId, int userId);
}
