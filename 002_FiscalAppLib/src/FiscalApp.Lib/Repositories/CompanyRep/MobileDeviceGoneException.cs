namespace FiscalApp.Lib.Repositories.CompanyRep;

/// <summary>
/// Raised when a mobile device is no longer authorized.
/// </summary>
public class MobileDeviceGoneException : UnauthorizedAccessException
{
    /// <summary>
    /// Derives from UnauthorizedAccessException, so handlers catching that base type also catch
    /// this.
    /// </summary>
    public MobileDeviceGoneException(string message) : base(message)
    {
    }
}
