namespace FiscalApp.Lib.Services
{
    public interface IPdfGeneratorService
    {
        /// <summary>
        /// This takes no width, unlike the PNG variant below.
        /// </summary>
        Task<byte[]> GeneratePdfFromHtmlAsync(string html);

        /// <summary>
        /// Renders HTML to a PNG at the given CSS width (1:1 device scale). The
        /// page's own background is kept transparent so the image sits on a
        /// chat wallpaper cleanly.
        /// </summary>
        Task<byte[]> GeneratePngFromHtmlAsync(string html, int widthPx);
    }
}
