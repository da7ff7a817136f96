namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // Repository seam for UaeEInvoiceService — keeps SQL out of the
    // orchestrator (same pattern as IKsaEgsRepository).
    public interface IUaeEInvoiceRepository
    {
        /// <summary>Invoice + detail lines + partner + header snapshots from prefix_setting.</summary>
        Task<UaeDocument?> LoadInvoiceAsync(int invoiceId);

        /// <summary>Credit-note snapshot; RelatedInvoice = OriginalInvoiceID.</summary>
        Task<UaeDocument?> LoadCreditNoteAsync(int creditNoteId);

        /// <summary>Persists the ASP status (UPSERT — the seller may not send first).</summary>
        Task SetAspStateAsync(
            string refType, int refTrId,
            string? aspCode, string aspStatus, bool statusChecked);

        /// <summary>
        /// Submissions that were rejected and are not yet accepted — the
        /// documents still waiting for a retry.
        /// </summary>
        Task<List<UaeRetryItem>> GetRetryListAsync();
    }
}
