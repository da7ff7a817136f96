namespace FiscalApp.Lib.Services.UaeAsp
{
    /// <summary>
    /// What an ASP said about a document we handed it, in terms we understand.
    /// </summary>
    public enum AspOutcome
    {
        /// <summary>The ASP accepted it; we're now waiting for the other side.</summary>
        Accepted,
        /// <summary>The buyer's system received it - nothing financial happens yet, just awareness.</summary>
        Delivered,
        /// <summary>Rejected, with the reason in ErrorMessage.</summary>
        Rejected,
        /// <summary>
        /// Unknown covers any ASP answer that maps to none of the outcomes above.
        /// </summary>
        Unknown
    }
}
