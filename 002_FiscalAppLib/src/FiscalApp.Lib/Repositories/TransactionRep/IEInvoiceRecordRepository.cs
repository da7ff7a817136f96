using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Per-document e-invoicing (KSA ZATCA) submission tracking — one row per
    /// RefTrId in einvoice_record. See EInvoiceRecordRepository for the
    /// lifecycle and the async-correctness contract (egs_unit_id included).
    /// </summary>
    public interface IEInvoiceRecordRepository
    {
        /// <summary>
        /// Returns the recorded submission state for a document, or null when
        /// the document has never been submitted.
        /// </summary>
        Task<FiscalApp.Models.EInvoicingModels.EInvoiceRecord?> GetByRefAsync(string refType, int refTrId);

        /// <summary>
        /// Saves a record, stamping egs_unit_id with the active EGS unit when the
        /// caller didn't already set it. Non-destructive on Uuid and Icv.
        /// </summary>
        Task<bool> UpsertAsync(FiscalApp.Models.EInvoicingModels.EInvoiceRecord record);
    }
}
