using System.Threading;

namespace FiscalApp.Lib.Repositories.MultiTenancyRep
{
    // Signed-in user of the current request — the host sets it after authentication
    public static class RequestIdentity
    {
        private static readonly AsyncLocal<int?> _authenticatedUserId = new();

        public static int? AuthenticatedUserId
        {
            get => _authenticatedUserId.Value;
            set => _authenticatedUserId.Value = value;
        }
    }
}
