namespace FiscalApp.Lib.Services.UaeAsp
{
    /// <summary>
    /// Registering a business with its ASP as part of its setup in our app,
    /// rather than sending it off to the ASP's own portal to do it alone.
    ///
    /// This is the partner API - the call a tax software platform makes on
    /// behalf of a registered business, as distinct from the connector's
    /// invoice-submission endpoints.
    ///
    /// Optional per ASP: an ASP without this simply doesn't have an
    /// implementation registered here, so the business does onboarding in
    /// its ASP's own portal.
    /// </summary>
    public interface IUaeAspPartnerOnboarding
    {
        /// <summary>The ASP code this implementation serves. Lower-case.</summary>
        string AspCode { get; }

        /// <summary>
        /// Registers a business with the ASP as a partner acting on that
        /// business's behalf.
        /// </summary>
        Task<AspOnboardResult> OnboardCompanyAsync(AspCredentials partner, AspOnboardRequest request);
    }
}
