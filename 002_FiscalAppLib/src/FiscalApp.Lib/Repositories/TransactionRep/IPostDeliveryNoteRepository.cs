using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// GetForInvoiceAsync keys on the invoice id and returns every post delivery note linked to it.
/// </summary>
public interface IPostDeliveryNoteRepository : ITransactionRepository<PostDeliveryNoteMaster>
{
    /// <summary>
    /// Loads invoice summary + linked post delivery notes for a
    /// POST DELIVERY NOTE REGISTER window.
    /// </summary>
    Task<IEnumerable<PostDeliveryNoteMaster>> GetForInvoiceAsync(int invoiceId);

    /// <summary>Cancels a post delivery note. No-op when it was already cancelled.</summary>
    Task<bool> CancelAsync(int id, string reason, int userId);
}
