namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// System Maintenance — admin-only tenant operations (also usable from a
    /// background service, though every method requires a Tenant-db connection).
    /// </summary>
    public interface ISystemMaintenanceRepository
    {
        /// <summary>
        /// uspPosInit — wipes transactional data (invoices, inventory batches,
        /// activity log, document attachments) while MASTER/MASTER-linked data
        /// (items, parties, tax rates, ...) survives; counters reset to 1.
        /// </summary>
        Task<ResetTransactionsResult> ResetAllTransactionsAsync();
    }
}
