using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Cancel and resubmit report their outcome as bool. EnsureKsaEInvoiceAsync returns no result
    /// and signals failure by throwing.
    /// </summary>
    public interface IInvoiceRepository : ITransactionRepository<InvoiceMaster>
    {
        /// <summary>Cancels a ledger-posted invoice; idempotent.</summary>
        Task<bool> CancelAsync(int id, string reason, int userId);

        /// <summary>
        /// Resubmits an invoice whose e-invoicing failed after save. Draft invoices
        /// are not auto-sent and can be submitted here at any time before cancellation.
        /// </summary>
        Task<bool> ResubmitEInvoiceAsync(int invoiceId, int userId);

        /// <summary>
        /// KSA: synchronously settles a saved invoice's required e-invoice and
        /// exposes failures as exceptions. Other countries/same-transaction
        /// callers are unaffected.
        /// </summary>
        Task EnsureKsaEInvoiceAsync(int invoiceId);

        /// <summary>
        /// The parameter is spelled CustomerId, so callers using named arguments must match that
        /// capitalisation.
        /// </summary>
        Task<IEnumerable<InvoiceMaster>> GetAllAsync(int CustomerId);

        /// <summary>
        /// Returns batches (and how much of each) this invoice detail line
        /// consumed from item_batch_balance, in consumption order.
        /// Used by UI to show "which batches did these layers pull from".
        /// </summary>
        Task<List<BatchAllocation>> GetConsumedBatchesAsync(int invoiceDetailId);

        /// <summary>
        /// Returns sales rate history for an item — matching the billing-software reference window:
        /// ItemCode (header), SaleDate + SaleRate + PurRate (summary footer), and up to
        /// <paramref name="limit"/> rows where the selected customer's records appear first and
        /// most-recent follows.
        /// Columns: InvoiceNo, InvoiceDateDisplay, CustomerName, BatchExpiry, BatchNo, MfgDate,
        /// FcQty, Rate, Disc, NetRate, NetRateBaseUnit, Price.
        ///
        /// customerId = 0 disables the "prefer selected customer" boost.
        /// Returns an empty footer (all null) + empty Items list when no history exists.
        /// </summary>
        Task<ItemSalesHistory> GetItemSalesHistoryAsync(
            int itemId,
            int customerId,
            List<int> accessibleBranchIds,
            int limit);
    }
}
