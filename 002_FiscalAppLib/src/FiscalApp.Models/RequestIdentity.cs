namespace FiscalApp.Models
{
    public enum RequestIdentity
    {
        AuthenticatedUserId = 1,
    }
}
