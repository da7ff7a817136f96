namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // Repository seam for egsService: all SQL lives behind this
    // interface.
    public interface IKsaEgsRepository
    {
        /// <summary>
        /// Returns a non-nullable EgsDocument, unlike the UAE repository loaders, which declare
        /// nullable results.
        /// </summary>
        Task<EgsDocument> LoadInvoiceAsync(int invoiceId);
        /// <summary>
        /// Credit notes load into the same EgsDocument shape as invoices, so one document type
        /// covers both.
        /// </summary>
        Task<EgsDocument> LoadCreditNoteAsync(int creditNoteId);

        // Bumps the egs_local_ids row for (refType, refTrId) and returns
        // the assigned counter. Repository handles UPSERT internally so
        // callers don't need to know the table name.
        Task<int> AssignIcvAsync(string refType, int refTrId);

        /// <summary>
        /// The result is nullable, so callers must check for null before disposing it or relying on
        /// holding the lock.
        /// </summary>
        Task<IAsyncDisposable?> AcquireSendLockAsync(int waitSeconds);

        /// <summary>
        /// Returns the unsettled document other than the one we're sending —
        /// the ICV chain head to anchor PIH to before a SEND, or null when the
        /// chain is clear.
        /// </summary>
        Task<EgsBlockingDocument?> GetBlockingDocumentAsync(
            string refType, int refTrId);

        /// <summary>
        /// Reads the per-document FSM state from einvoice_record —
        /// the new explicit columns (einvoice_state /
        /// einvoice_state_reason / einvoice_last_outcome) rather
        /// than the legacy einvoice_uuid markers. Used by the SEND
        /// flow to read state that's now stored explicitly instead
        /// of inferred.
        ///
        /// Returns null when no record exists yet for this document
        /// (first-time SEND path).
        /// </summary>
        Task<EgsSendState?> GetSendStateAsync(string refType, int refTrId);


        /// <summary>
        /// Read-only listing of documents in RETRY state — the counterpart
        /// to the dashboard's stuck count.
        /// </summary>
        Task<List<(string RefType, int RefTrId)>> GetRetryListAsync();

        /// <summary>
        /// The most recently accepted e-invoice response across all
        /// units — feeds the settings-page EGS-unit status check so it
        /// probes with a REAL UUID (ZATCA rejects nil).
        /// </summary>
        Task<(string? FullVchNo, string? ResponseLog)> GetLatestAcceptedResponseAsync();
    }
}
