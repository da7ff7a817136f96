using FiscalApp.Lib.Helpers;

namespace FiscalApp.Lib.Repositories.MultiTenancyRep
{
    // Signed-in user of the current request — the host sets it after authentication.
    // It is the same async-local value as BooksClosingGuard.RequestUserId, which picks that user's unlock windows.
    public static class RequestIdentity
    {
        public static int? AuthenticatedUserId
        {
            // Has no storage of its own. Setting this changes BooksClosingGuard.RequestUserId, and
            // with it which unlock windows apply to the request.
            get => BooksClosingGuard.RequestUserId;
            set => BooksClosingGuard.RequestUserId = value;
        }
    }
}
