using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Services.UaeAsp
{
    /// <summary>
    /// One ASP's side of the wire. Each ASP has its own connector; the
    /// dispatcher resolves which one to use from the configured account, so
    /// adding or removing one never touches the pipeline.
    /// </summary>
    public interface IUaeAspConnector
    {
        /// <summary>
        /// The code stored in the account's AspCode. Lower-case.
        /// </summary>
        string AspCode { get; }

        /// <summary>
        /// AP-001 - hand the document to the ASP and hear back. Returns the ASP's
        /// acceptance with whatever reference it gave, or the error it reported.
        /// </summary>
        Task<AspSubmitResult> SubmitAsync(AspCredentials credentials, UaeDocument document);

        /// <summary>
        /// AP-012 - the current state of a document we already submitted, so a
        /// journal that stopped waiting can be picked back up.
        /// </summary>
        Task<AspStatusResult> GetStatusAsync(AspCredentials credentials, string documentId);

        /// <summary>
        /// AP-011 - ping the ASP with the tenant's credentials and confirm they're
        /// good, so a wrong API key shows up on the settings page straight away
        /// instead of on the first invoice.
        /// </summary>
        Task TestAsync(AspCredentials credentials);

        /// <summary>
        /// The gateway behind this ASP for each environment, used only when the
        /// tenant hasn't typed their own base URL.
        /// </summary>
        string DefaultBaseUrl(int environment);
    }
}
