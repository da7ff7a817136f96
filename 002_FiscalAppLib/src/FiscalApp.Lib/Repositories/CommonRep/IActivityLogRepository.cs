namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// Each call writes one entry. refType plus refTrId name the transaction, the same pair the
    /// attachment and email-log repositories key on.
    /// </summary>
    public interface IActivityLogRepository
    {
        /// <summary>
        /// Writes a single activity-log entry for a transaction.
        /// Call this from every business repository (Add / Update / Delete).
        /// </summary>
        /// <param name="refType">Document type: "SAL", "PUR", "RPT", "RPP", "QTN", etc.</param>
        /// <param name="refTrId">TrId of the transaction being logged.</param>
        /// <param name="action">Short label: "Create", "Update", "Delete", "Activate", "Cancel".</param>
        /// <param name="description">Human-readable summary, e.g. "INV003 saved — total 5,982.75".</param>
        /// <param name="userId">Acting user's AccUserId.</param>
        Task LogAsync(string refType, int refTrId, string action, string description, int userId);
    }
}
