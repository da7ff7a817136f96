/*
 * Turns a piece of text into a latitude and longitude, or null.
 */
namespace FiscalApp.Lib.Services
{
    public interface IGeoLinkResolver
    {
        Task<(double Latitude, double Longitude)?> ResolveAsync(string text, CancellationToken cancellationToken = default);
    }
}
