namespace FiscalApp.Lib.Services
{
    public interface IGeoLinkResolver
    {
        Task<(double lat, double lng)?> ResolveAsync(string text, CancellationToken cancellationToken = default);
    }
}
