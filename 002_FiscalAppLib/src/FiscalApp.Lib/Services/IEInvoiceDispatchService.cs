using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Services
{
    /// <summary>
    /// The e-invoice hook called by the sales posting repositories right after a
    /// document is saved. It decides whether the tenant has e-invoicing on and
    /// whether this particular document type is configured; if either says no it
    /// returns null and the document saves exactly as it always has. That means
    /// a business that never switches this on sees no behaviour change at all.
    /// </summary>
    public interface IEInvoiceDispatchService
    {
        /// <summary>
        /// A null result is the normal outcome when e-invoicing does not apply, not an error.
        /// </summary>
        Task<EInvoiceResult?> ProcessDocumentAsync(ITransactionMasterBase document);

        /// <summary>The tenant's e-invoicing setup - used by the settings page to show what is configured.</summary>
        Task<TenantEInvoiceConfig?> GetTenantConfigAsync();

        /// <summary>Queue a fresh dispatch for one of our own documents, e.g. after an AP retry. Null if it can't be queued.</summary>
        Task<EInvoiceResult?> ResendAndRecordAsync(string refType, int id);

        /// <summary>Ask the ASP for the status of a UAE dispatch and update the journal in place.</summary>
        Task<EInvoiceResult?> RefreshUaeStatusAsync(string refType, int id);
    }
}
